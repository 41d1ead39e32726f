using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Collections;
using System.Globalization;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Represents a record in the debug log.
	/// </summary>
	public class DebugLogRecord
	{
		internal double _TimeStamp;		// timestamp of the log record
		internal DebugLogType _Type;		// major category (should be DebugLogType enumerated type)
		internal DebugLogSubType _Subtype;	// minor category (should be DebugLogSubType enumerated type)
		internal int _Data;				// data associated with event (user defined meaning)
		internal bool _Literal = false;
		internal byte[] _OtherData;		// other data associated with event (user defined meaning)
		internal string _ThreadID = "";

		// to keep DebugLogRecord size down to a resonable size, we will hard-code this table
		private static int[] FIRST_PRINTABLE_CHAR = new int[] {33, 33, 33, 33, 33, 33, 33, 33, 33, 33, 
		           33, 33, 33, 33, 33, 33, 33, 33, 33, 33, 33, 33, 33, 33, 33, 32, 33, 33, 33, 33, 33, 33,
			       32, 33, 33, 32, 32, 33, 34};

		// this is yet another kludge! need to split this off into a different object...
		private static int[] MAX_LINE_LEN = new int[] {
			80,  80,  80,  80, 80,     // 0-4
			80,  80,  80,  80, 80,     // 5-9
			80,  80,  80,  80, 80,     // 10-14
			80,  80,  80,  80, 80,     // 15-19
			80,  80,  80,  80, 80,     // 20-24
			80,  80,  80,  80, 80,     // 25-29
			80,  80,  80,  80, 80,     // 30-34
			160, 160, 80,  80};        // 35-38

		public DebugLogRecord(DebugLogType type, DebugLogSubType subType, 
			int data, byte[] other)
		{
			_Type  = type;
			_Subtype = subType;
			_Data  = data;
			if (other != null)
			{
				// The caller's buffer is copied, so changing it after logging does not change the
				// record.
				_OtherData = new byte[other.GetLength(0)];
				other.CopyTo(_OtherData, 0);
			}
			else
			{
				_OtherData = null;
			}
			// The id is the hash code of the calling thread's Thread object, captured when the
			// record is created rather than when it is written to the file.
			_ThreadID = System.Threading.Thread.CurrentThread.GetHashCode().ToString();
		}

		/// <summary>Constructor</summary>
		/// <param name="s">User-defined string</param>
		/// <param name="type">Type of debug message</param>
		/// <param name="subType">Sub type of debug message</param>
		/// <param name="data">User-defined data</param>
		public DebugLogRecord(string s, DebugLogType type, DebugLogSubType subType, 
			int data) : this(type, subType, data, Misc.StringToBytes(s))
		{
		}

		/// <summary>Gets or sets the Type property of the record.</summary>
		/// <value>The <see cref="DebugLogType"/> of the record.</value>
		/// <remarks>
		///	<para>Specifies the type of the log record being written to the log.</para>
		/// </remarks>
		public DebugLogType Type
		{
			get
			{
				return _Type;
			}
			set
			{
				_Type = value;
			}
		}

		/// <summary>Gets or sets the SubType property of the record.</summary>
		/// <value>The <see cref="DebugLogSubType"/> of the record.</value>
		/// <remarks>
		///	<para>Specifies the subtype of the log record being written to the log.</para>
		/// </remarks>
		public DebugLogSubType SubType
		{
			get
			{
				return _Subtype;
			}
			set
			{
				_Subtype = value;
			}
		}

		/// <summary>Gets or sets the timestamp associated with this log record.</summary>
		/// <value>The timestamp of the record.</value>
		/// <remarks>
		///	<para>
		/// <see cref="TimeStamp"/> will return the elapsed time (in seconds and fractional seconds) 
		/// since the first <see cref="DebugLogType.Start"/> record was written to the log.
		/// </para>
		/// <para>Setting this property will override the automatic setting of TimeStamp that occurs
		/// when the record is written to the log.</para>
		/// </remarks>
		public double TimeStamp
		{
			get
			{
				return _TimeStamp;
			}
			set
			{
				_TimeStamp = value;
			}
		}

		//
		// While this is a clear kludge, having Literal as being 
		// also stored in the DebugLogRecord has technical benefits (in that it
		// is easier to manage), while functionally, it is still OK, 
		// since the property is backwards compatible with the old Literal property.
		public bool Literal
		{
			get
			{
				return _Literal;
			}
			set
			{
				_Literal = value;
			}
		}

		/// <summary>Outputs the formatted string representation of this object.</summary>
		/// <param name="format">A string containing one or more formatting variables.</param>
		/// <value>A string formatted according to the specified formatting string.</value>
		/// <remarks>This function is meant mostly for internal TransPort purposes, most notably to
		/// support the DebugLogClient functionality in the Professional edition, and the 
		/// <see cref="PCTransPort.DebugLogControl"/>. Users shouldn't need to use this method, 
		/// unless for debugging purposes, or in special situations where the 
		/// <see cref="AddDebugEntry(string)"/> methods won't suffice.
		/// 
		/// The format string has the following syntax:
		/// 
		/// x - Represent char data less than hex 20 as hex.
		///
		/// X - Represent all data as hex.
		/// </remarks>
		public string ToString(string format)
		{
			string padding = " ".PadLeft(50, ' ');
			int paddingLength = padding.Length;
			// The subtype indexes MAX_LINE_LEN directly, so a subtype value past the end of that
			// table throws IndexOutOfRangeException; both per-subtype tables must grow together
			// with DebugLogSubType.
			int STANDARD_LINE_LENGTH = MAX_LINE_LEN[(int)_Subtype];
			StringBuilder sb = new StringBuilder(0x800);
			// The timestamp is zero-padded to ten characters, so 1.5 seconds prints as
			// "00001.5000". Type and subtype are left-aligned in 14 and 12 columns, and the data
			// prints as eight digits, so 42 becomes "00000042".
			string baseLine = string.Format("{0}{1,-14:G}{2,-12:G}  {3:D8}  ",
				string.Format("{0:F4}",_TimeStamp).PadLeft(10, '0') + "  ",
				Type.ToString(),
				SubType.ToString(),
				_Data);
			sb.Append(baseLine);
			// The check is "> 0", not ">= 0", so a 'T' at the first position of the format is
			// ignored and only a later 'T' or 't' appends the thread id.
			if (format.IndexOfAny(new char[] { 'T', 't' }) > 0)
			{
				sb.Append(string.Format("[{0}]", _ThreadID));
			}
			if (_OtherData!=null)
			{	// now process the binary data portion of the log record
				int lastLineLength = baseLine.Length;
				// Only the exact strings "x" and "X" select hex, so a format such as "xT" falls
				// back to decimal "[010]" for unprintable bytes.
				bool hexLiteral = format.Equals("x");
				bool allHex = format.Equals("X");
				int upperBound = _OtherData.GetUpperBound(0);
				// Bytes below this threshold and bytes of 127 or more are bracketed. With a
				// threshold of 33 a space (32) is bracketed; with 32 it prints as itself.
				int firstPrintableChar = FIRST_PRINTABLE_CHAR[(int)_Subtype];
				int translatedLength;
				for(int i = 0;i <= upperBound;i++)
				{
					string s;
					byte b = _OtherData[i];
					// A literal record emits every byte as a character, ignoring the hex settings
					// and the printable threshold.
					if (_Literal)
					{
						s = ((char)b).ToString();
					}
					else 
					{
						if (allHex)
						{
							s = string.Format("[{0:X2}]", (int)b);
						}
						else if (b >= firstPrintableChar && b < 127)
						{
							s = ((char)b).ToString(CultureInfo.InvariantCulture);
						}
						else if (hexLiteral)
						{
							s = string.Format("[{0:X2}]", (int)b);
						}
						else
						{
							s = string.Format("[{0:D3}]", (int)b);
						}
					}
					translatedLength = s.Length;
					// Wrapping is per token, so a bracketed byte such as "[0A]" is never split
					// across lines. Continuation lines start with 50 spaces, so at an 80-column
					// limit they hold 30 characters of data.
					if (lastLineLength + translatedLength > STANDARD_LINE_LENGTH)
					{
						sb.Append("\r\n" + padding + s);
						lastLineLength = paddingLength + translatedLength;
					}
					else
					{
						sb.Append(s);
						lastLineLength += translatedLength;
					}
				}
			}
			return sb.ToString();
		}
	}

	///<summary>Represents a <see cref="Type"/> capable of automatically logging and managing debug messages.</summary>
	/// <remarks>
	/// <para>The <see cref="DebugLog"/> class implements the <see cref="IDebugLog"/> interface, and exposes various members for managing <see cref="DebugLogRecord"/>s.</para>
	/// <para>Note that <see cref="DebugLog"/> is used internally by most classes, and not directly by the user.</para>
	/// </remarks>
	public class DebugLog : IDebugLog, IDisposable, ICloneable
	{
		private const uint IDLE_TIMEOUT = 100;
		private int _startCount = 0;
		private uint _maxBufferSize = 1000;
		private bool _flushing = false;

		private bool _LogWritten = false;

		#region Private members
		private bool _LogHex = true;
		private bool _LogAllHex = false;
		private string _FileName = "c:\\debug.log";
		private string _FullFileName = "c:\\debug.log";
		private bool _Enabled = false;
		private bool _ThreadEvents = false;
		private bool _LogToConsole = false;
		private bool _DelayWrite = true;
		private bool _AppendToLog = false;
		private bool _Verbose = false;
		#endregion

		internal ILoggable _owner;
		private StreamWriter _debugLogStream;

		// the buffer that will hold all our DebugLogRecords
		internal Queue logQueue = null;
		private HiResTimer _HiResTimer;
		private Timer _idleTimer;
		private TimerCallback timerElapsedDelegate = new TimerCallback(TimerElapsed);

		private bool _isDisposing;

		internal DebugLog(ILoggable loggableObject)
		{
			_owner = loggableObject;
			if (!loggableObject.InDesignMode) 
			{
				_HiResTimer = new HiResTimer();
			}
			logQueue = new Queue();
		}

		/// <summary>Diposes of the <see cref="DebugLog"/> class.</summary>
		/// <remarks>
		/// <para>This method is implemented for the <see cref="DebugLog"/> <see cref="Type"/>
		/// only so that it can honor the <see cref="IDebugLog"/> interface contract.</para>
		/// </remarks>
		public void Dispose()
		{
			// Setting the disposing flag first stops AddDebugEntry and FlushQueue from rearming a
			// timer that is being torn down.
			_isDisposing = true;
			KillTimer();
			WriteLog();
			GC.SuppressFinalize(this);
		}

		/// <summary>Gets or sets a value indicating whether log records are appended to an existing log file.</summary>
		/// <value><archor name="AppendToLog_Property"/>If <b>True</b>, log records are appended to an existing log file; otherwise, log records are written to a new log file.</value>
		[System.ComponentModel.DefaultValue(false)]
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

		/// <summary>Gets or sets a value indicating whether to delay debug log writes to disk.</summary>
		/// <remarks>This property is obsolete.  It no longer has an effect because disk writes are always delayed until the <see cref="WriteLog"/> method is called or until standard buffers are full.  If <see cref="WriteLog"/> is not called, then data may be lost if an application exits ungracefully.</remarks>
		[Obsolete("Due to the improved DebugLog implementation, the DelayWrite property is no longer used.")]
		[System.ComponentModel.DefaultValue(true)]
		public bool DelayWrite
		{
			set
			{
				if (_DelayWrite != value)
				{
					_DelayWrite = value;
				}
			}
			get
			{
				return _DelayWrite;
			}
		}

		/// <summary>Gets or sets a value indicating whether to enable debug logging.</summary>
		/// <value><archor name="Enabled_Property"/>If <b>True</b>, debug logging is enabled; otherwise, debug logging is disabled.</value>
		[System.ComponentModel.DefaultValue(false)]
		public bool Enabled
		{
			set 
			{
				_Enabled = value;
				if (_Enabled && !_owner.InDesignMode)
				{
					if(logQueue == null)
						logQueue = new Queue();

					if (_idleTimer == null)
					{
						// The timer is created disarmed; each added record arms it as a one-shot.
						_idleTimer = new Timer(timerElapsedDelegate, this, Timeout.Infinite, Timeout.Infinite);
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
			get
			{
				return _Enabled;
			}
		}

		/// <summary>Gets or sets the name of the file to which log records are written.</summary>
		/// <value><archor name="FileName_Property"/>The name of the file to which log records are written.</value>
		[System.ComponentModel.DefaultValue("c:\\debug.log")]
		public string FileName
		{
			set 
			{
				_FileName = value;

				// A relative name is resolved against this library's directory, not the working
				// directory or the caller's directory.
				if(System.IO.Path.IsPathRooted(_FileName))
				{
					//We have an absolute path, so set _FullFileName to the given filename.
					//We will not change the path given by the user.
					_FullFileName = _FileName;
				}
				else
				{
					//We must have a relative path (i.e. a filename), so make the path =
					//  (ExeLocation) + (DirSep) + (Filename)
					//To do this, we use the location of the currently executing assembly
					//  (and not the assembly of the user), since that is the library that owns the DebugLog.
					string fnExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
					_FullFileName = System.IO.Path.GetDirectoryName( fnExecutingAssembly ) +
						System.IO.Path.DirectorySeparatorChar + _FileName;
				}
			}
			get
			{
				return _FileName;
			}
		}

		internal Timer IdleTimer
		{
			get
			{
				return _idleTimer;
			}
		}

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

		/// <summary>Gets or sets a value indicating whether to log data in hexadecimal.</summary>
		/// <value><archor name="LogHex_Property"/>If <b>True</b>, values less than 32 are logged in their hexadecimal representation.</value>
		[System.ComponentModel.DefaultValue(true)]
		public bool LogHex
		{
			set 
			{
				_LogHex = value;
			}
			get
			{
				return _LogHex;
			}
		}

		/// <summary>Gets or sets a value indicating whether to log all data in hexadecimal.</summary>
		/// <value><archor name="LogAllHex_Property"/>If <b>True</b>, all data in the log is logged in it's hexadecimal representation.</value>
		[System.ComponentModel.DefaultValue(false)]
		public bool LogAllHex
		{
			set 
			{
				_LogAllHex = value;
			}
			get
			{
				return _LogAllHex;
			}
		}

		/// <summary>Gets or sets a value indicating whether to log all debug messages to the console.</summary>
		/// <value><archor name="LogToConsole_Property"/>If <b>True</b>, log records written to the log are also written to the Console; otherwise, log records are not written to the Console.</value>
		/// <remarks>
		/// This property is useful for debugging console applications or Windows Forms applications that are run from the Visual Studio IDE.</remarks>
		[System.ComponentModel.DefaultValue(false)]
		public bool LogToConsole
		{
			set 
			{
				_LogToConsole = value;
			}
			get
			{
				return _LogToConsole;
			}
		}

		/// <summary>Gets the <see cref="ILoggable"/> owner of the <see cref="DebugLog"/> class.</summary>
		public ILoggable Owner
		{
			get
			{
				return _owner;
			}
		}

		/// <summary>Gets or sets a value indicating whether to log thread object events in the debug log.</summary>
		/// <value><archor name="ThreadEvents_Property"/>If <b>True</b>, thread object events are logged in the debug log; otherwise, thread object events are not logged in the debug log.</value>
		/// <remarks>
		/// This property is useful for debugging configurations where multiple threads are accessing a port simultaneously.  It causes all thread events to be logged in the debug log.  Error and event messages are also logged.
		/// </remarks>
		[System.ComponentModel.DefaultValue(false)]
		public bool ThreadEvents
		{
			set 
			{
				_ThreadEvents = value;
			}
			get
			{
				return _ThreadEvents;
			}
		}

		/// <summary>Gets or sets a value indicating whether to log the overhead involved in reading or writing data.</summary>
		/// <value><archor name="Verbose_Property"/>If <b>True</b>, the amount of time it takes to set or read all the data from the buffer including the messaging buffer is logged in the debug log; otherwise, overhead information is not logged in the debug log.</value>
		/// <remarks>
		/// This property may be used to determine the overhead involved in data transfer when using TransPort.  It is not meant to be used until after an application is running well, as it is strictly used for performance tuning.
		/// </remarks>
		[System.ComponentModel.DefaultValue(false)]
		public bool Verbose
		{
			set 
			{
				_Verbose = value;
			}
			get
			{
				return _Verbose;
			}
		}

		#region IDebugLog member implementations

		#region AddRange
		void IDebugLog.AddRange(DebugLogRecord[] debugLogRecords)
		{
			// The lock is re-entrant, so the batch is enqueued without other threads interleaving
			// their records; records are filtered one by one.
			lock (this)
			{
				IDebugLog dl = this;
				int upperBound = debugLogRecords.Length;
				for(int index = 0; index < upperBound; index++)
				{
					dl.AddDebugEntry(debugLogRecords[index]);
				}
			}
		}
		#endregion

		#region AddDebugEntry(DebugLogRecord debugLogRecord)
		void IDebugLog.AddDebugEntry(DebugLogRecord debugLogRecord)
		{
			if (Owner.InDesignMode) 
				return;

			// Verbose-subtype records are dropped before any other processing unless Verbose is
			// on.
			if (debugLogRecord.SubType == DebugLogSubType.Verbose && _Verbose == false)
				return;

			// Only the first Start record resets the high-resolution timer, and _startCount never
			// goes back to zero, so later Start records keep the original origin. This runs even
			// while logging is disabled.
			if (debugLogRecord.Type == DebugLogType.Start && _startCount == 0)
			{
				_HiResTimer.SetStartTime();
				_startCount++;
			}

			if (_Enabled)
			{
				// The count only moves on End when it is already negative, so with the shown code
				// End records never change it.
				if(debugLogRecord.Type == DebugLogType.End && _startCount < 0)
				{
					_startCount--;
				}

				// Until a Start record has been seen, every record gets a timestamp of 0.
				if (_startCount > 0) 
				{
					debugLogRecord.TimeStamp = _HiResTimer.ElapsedSeconds;
				}
				else 
				{
					debugLogRecord.TimeStamp = 0.0D;
				}

				if (_LogToConsole)
				{
					if (_LogAllHex)
					{
						Console.WriteLine(debugLogRecord.ToString("X"));
					}
					else if (_LogHex)
					{
						Console.WriteLine(debugLogRecord.ToString("x"));
					}
					else
					{
						Console.WriteLine(debugLogRecord.ToString(""));
					}
				}

				// Console echo happens outside the lock, so console lines from different threads
				// can appear in a different order than in the file.
				lock (this)
				{
					logQueue.Enqueue(debugLogRecord);

					// The queue is flushed synchronously when it reaches 1000 records. Otherwise
					// each new record restarts the 100 ms one-shot idle timer, so the flush waits
					// until records stop arriving for that long.
					if (this.ShouldFlush())
					{
						this.FlushQueue();
					}
					else if (_idleTimer != null && !_isDisposing)
					{
						_idleTimer.Change(IDLE_TIMEOUT, Timeout.Infinite);
					}
				}
			}
		}
		#endregion

		/// <summary>Adds a string entry to the debug log.</summary>
		/// <param name="s"><archor name="AddDebugEntry_s_Parameter"/>The string to add to the debug log.</param>
		/// <remarks>
		/// <para>This method is used to insert simple string log information into the debug log.  It will completely reset the contents of the StringBuilder object before using it to format the data.  It uses the OtherData field of DebugLogEntry object to insert into the log.</para>
		/// <para>The <archor name="puctc_AddDebugEntry_1"><see cref="AddDebugEntry(string)"/></archor> and <archor name="puctc_AddDebugEntry_2"><see cref="AddDebugEntry(string, bool)"/></archor> methods are the preferred way to log custom debug information.</para>
		/// </remarks>
		public void AddDebugEntry(string s)
		{
			AddDebugEntry(s, false);
		}

		/// <summary>Adds a string entry to the debug log.</summary>
		/// <param name="s"><archor name="AddDebugEntry_s_literal_Parameters"/>The string to add to the debug log.</param>
		/// <param name="literal">
		/// If True, the <paramref name="s"/> parameter is inserted into the debug log as is.</param>
		/// <remarks>
		/// <para>This method is used to log custom user-defined information to the debug log.</para>
		/// <para></para>
		/// </remarks>
		public void AddDebugEntry(string s, bool literal)
		{
			byte[] otherData = Misc.StringToBytes(s);
			DebugLogRecord record = new DebugLogRecord(DebugLogType.User, 
				DebugLogSubType.User, 0, otherData);
			record.Literal = literal;
			((IDebugLog)this).AddDebugEntry(record);
		}

		void IDebugLog.AddDebugEntry(DebugLogType type)
		{
			((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, 
				DebugLogSubType.None, 0, null));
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

		/// <summary>Adds a literal string entry to the debug log as specified by the parameters provided.</summary>
		/// <param name="type"><archor name="AddDebugEntry_type_subtype_data_s_Parameters"/>The type of debug message.</param>
		/// <param name="subtype">The sub type of debug message.</param>
		/// <param name="data">User defined data.</param>
		/// <param name="s">String to insert into the debug log.</param>
		/// <remarks>
		/// <para>Used to log custom user-defined information to the debug log.</para>
		/// <para></para>
		/// </remarks>
		public void AddDebugEntry(DebugLogType type, DebugLogSubType subtype,
			int data, string s)
		{
			byte[] otherData = Misc.StringToBytes(s);
			((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, subtype, data, otherData));
		}

		void IDebugLog.AddDebugEntry(DebugLogType type, DebugLogSubType subType,
			int data, string s, params object[] args)
		{
			((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, subType, 
				data, Misc.StringToBytes(string.Format(s, args))));
		}

		void IDebugLog.AddDebugEntry(DebugLogType type, DebugLogSubType subType,
			string s, params object[] args)
		{
			((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, subType, 
				0, Misc.StringToBytes(string.Format(s, args))));
		}

		#endregion // IDebugLog member implementations

		/// <summary>
		/// Opens the file on first use and writes the header. An IOException is retried every 100
		/// ms, nine attempts in all, before it is rethrown.
		/// </summary>
		private void CheckLog()
		{
			lock (this)
			{
				if(_debugLogStream == null)
				{
					uint retries = 0;
					while (_debugLogStream == null)
					{
						try
						{
							// After WriteLog has run, a reopen always appends, so a later flush
							// never truncates lines already written in this session.
							if(_LogWritten == true) 
							{
								_debugLogStream = new StreamWriter(System.IO.File.Open(_FullFileName, FileMode.Append, FileAccess.Write, FileShare.Read));
							}
							else
							{
								_LogWritten = false;
								_debugLogStream = new StreamWriter(System.IO.File.Open(_FullFileName, _AppendToLog ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read));
							}
						}
						catch (System.IO.IOException ex)
						{
							//Rethrow the exception only after 8 attempts to open the file have occurred
							if (retries == 8)
								throw ex;

							//Wait 100 ms before trying to open the file again.
							Thread.Sleep(100);
							retries++;
						}
					}

					// The file exists by this point because it was just opened, so a blank
					// separator line is written whenever appending starts a fresh session.
					bool appendReset = _AppendToLog && File.Exists(_FullFileName) && !_LogWritten;
					if (appendReset)
					{
						_debugLogStream.WriteLine();
					}

					Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
					string buildType = string.Empty;
					_debugLogStream.WriteLine(string.Format("TransPort {0}{1}", version.ToString(), buildType));

					string identity = _owner.Identity;
					if (Misc.HasValue(identity))
					{
						_debugLogStream.WriteLine(identity);
					}
					else
					{
						// A null or empty Identity fails the open after the stream is already
						// created. The stream stays assigned, so the next call skips the header.
						throw new InvalidOperationException("The loggable object returned a null or empty string for its Identity property.");
					}

					_debugLogStream.WriteLine(string.Format("{0}, {1}", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString()));
					_debugLogStream.WriteLine();
					_debugLogStream.WriteLine("Time        Type          SubType       Data      Other data");
					_debugLogStream.WriteLine("----------  ----------    ------------  --------  ------------------------------");
				}
			}
		}

		/// <summary><archor name="ClearLog_Method"/>Clears the debug log of data.</summary>
		/// <remarks>
		/// This method clears the debug log of all <see cref="DebugLogRecord"/> objects that are currently in the log, and then resets the log so that it is empty.  This method affects the log even if <see cref="WriteLog"/> has not been called.
		/// </remarks>
		public void ClearLog()
		{
			if (logQueue != null)
			{
				logQueue.Clear();
			}
		}

		/// <summary>
		/// _flushing stops a re-entrant flush on the same thread. It is set outside the lock, so
		/// the timer thread and a writer can both pass this check, and the lock then makes them run
		/// one after the other.
		/// </summary>
		private void FlushQueue()
		{
			if(_flushing)
				return;

			_flushing = true;

			// The idle timer is stopped first so it does not fire again for records this flush is
			// about to write.
			if(!_isDisposing && _idleTimer != null)
			{
				_idleTimer.Change(Timeout.Infinite, Timeout.Infinite);
			}

			try
			{
				lock (this)
				{
					if(logQueue.Count > 0)
					{
						DebugLogRecord logRecord = null;
						string format = string.Empty;
						if (_LogAllHex) 
						{
							format = "X";
						} 
						else if (_LogHex) 
						{
							format = "x";
						}

						CheckLog();
						if(_debugLogStream != null)
						{
							while(logQueue.Count != 0)
							{
								logRecord = (DebugLogRecord)logQueue.Dequeue();
								if(logRecord != null)
								{
									_debugLogStream.WriteLine(logRecord.ToString(format));
								}
							}
							// Flushing both the writer and its base stream pushes the text out to
							// the file on every flush, not only when the writer is closed.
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
				catch(ObjectDisposedException) {}
			}
		}

		/// <summary>
		/// Compares the record count with 1000; there is no limit on bytes.
		/// </summary>
		private bool ShouldFlush()
		{
			return (logQueue.Count >= _maxBufferSize);
		}

		/// <summary>Writes the contents of the debug log buffer to the file or object specified when the debug log was opened.</summary>
		/// <remarks>
		/// <para>This method updates the log with the data from the buffer, flushing the buffer as it updates the log.  To use this method, the <see cref="Enabled"/> property must be set to <b>True</b> first.</para>
		/// <para>It is a good idea to call <see cref="WriteLog"/> before exiting a program to assure that all data in the buffer is committed to the disk.</para>
		/// </remarks>

		public void WriteLog()
		{
			if (Owner.InDesignMode) 
				return;

			if (! _Enabled)
				return;

			lock (this)
			{
				// Killing the timer disposes it, so after WriteLog no idle flushes happen until
				// Enabled is set true again.
				KillTimer();
				_LogWritten = true;

				// The stream is closed even when an idle flush has already emptied the queue.
				if (logQueue.Count > 0)
				{
					this.FlushQueue();
				}
				if(_debugLogStream != null)
				{ 
					_debugLogStream.BaseStream.Flush();
					_debugLogStream.Close();
					_debugLogStream = null;
				}
			}
		}

		// Implement ICloneable
		/// <summary>Creates a copy of the current instance.</summary>
		/// <returns>A copy of the current instance.</returns>
		public object Clone()
		{
			return ClonePrim();
		}

		/// <summary>
		/// Clones the current instance with the specified owner.
		/// </summary>
		/// <param name="owner">The owner of the debug log.</param>
		/// <returns></returns>
		public object Clone(ILoggable owner)
		{
			DebugLog clone = ClonePrim();
			clone._owner = owner;
			return clone;
		}

		// Implement Clone
		private DebugLog ClonePrim()
		{
			DebugLog dl = new DebugLog(this.Owner);
			dl.AppendToLog = this._AppendToLog;
			// Enabled is copied before FileName, so the clone's idle timer is created during the
			// copy. Queued records and the open stream are not copied.
			dl.Enabled = this._Enabled;
			dl.FileName = string.Copy(this._FileName);
			dl.LogAllHex = this._LogAllHex;
			dl.LogHex = this._LogHex;
			dl.LogToConsole = this._LogToConsole;
			dl.Verbose = this._Verbose;

			return dl;
		}

		/// <summary>
		/// The timer is created with the DebugLog instance as its state.
		/// </summary>
		private static void TimerElapsed(object state)
		{
			DebugLog dl = (DebugLog) state;
			dl.FlushQueue();
		}
	}

	///<summary>Represents a debug proxy for a <see cref="WinsockPort"/>.</summary>
	internal class DebugLogProxy : IDebugLog, IDisposable, ICloneable
	{
		internal WinsockPort _owner; // DebugLogProxy created by the WinsockPort

		private bool _isDisposing;

		// Constructor
		internal DebugLogProxy(WinsockPort port)
		{
			_owner = port;
		}

		// implement IDisposable because the interface demands it...
		public void Dispose()
		{
			GC.SuppressFinalize(this);
		}

		#region Not used by DebugLogProxies

		public bool AppendToLog
		{
			get
			{
				return false;
			}
			set
			{
			}
		}

		public string FileName
		{
			get
			{
				return string.Empty;
			}
			set
			{
			}
		}

		public bool LogHex
		{
			get
			{
				return false;
			}
			set
			{
			}
		}

		public bool LogAllHex
		{
			get
			{
				return false;
			}
			set
			{
			}
		}

		public bool LogToConsole
		{
			get
			{
				return false;
			}
			set
			{
			}
		}

		public bool Verbose
		{
			get
			{
				return false;
			}
			set
			{
			}
		}

		#endregion // Not used by DebugLogProxies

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

		public ILoggable Owner
		{
			get
			{
				return _owner;
			}
		}

		private bool _Enabled = true;

		public bool Enabled
		{
			get
			{
				return _Enabled;
			}
			set
			{
				_Enabled = value;
			}
		}

		#region IDebugLog member implementations

		#region AddRange
		void IDebugLog.AddRange(DebugLogRecord[] debugLogRecords)
		{
			if (_Enabled)
			{
				// The proxy keeps no records and forwards them to its port's owner, so its
				// ClearLog and WriteLog do nothing.
				_owner.Owner.AddDebugRange(_owner, debugLogRecords);
			}
		}
		#endregion

		#region AddDebugEntry

		void IDebugLog.AddDebugEntry(DebugLogRecord debugLogRecord)
		{
			if(_Enabled)
			{
				_owner.Owner.AddDebugEntry(_owner, debugLogRecord);
			}
		}

		/// <summary>Adds a string entry to the debug log.</summary>
		/// <param name="s">The string to add to the debug log.</param>
		/// <remarks>
		/// <para>This method is used to insert simple string log information into the debug log.  It will completely reset the contents of the StringBuilder object before using it to format the data.  It uses the OtherData field of DebugLogRecord object to insert into the log.</para>
		/// <para>The <see cref="AddDebugEntry(string)"/> and <see cref="AddDebugEntry(string, bool)"/> methods are the preferred way to log custom debug information.</para>
		/// </remarks>
		public void AddDebugEntry(string s)
		{
			AddDebugEntry(s, false);
		}

		/// <summary>Adds a string entry to the debug log.</summary>
		/// <param name="s">The string to add to the debug log.</param>
		/// <param name="literal">If True, the <paramref name="s"/> parameter is inserted into the debug log as is.</param>
		/// <remarks>
		/// <para>This method is used to log custom user-defined information to the debug log.</para>
		/// <para></para>
		/// </remarks>
		public void AddDebugEntry(string s, bool literal)
		{
			byte[] otherData = Misc.StringToBytes(s);
			DebugLogRecord record = new DebugLogRecord(DebugLogType.User, 
				DebugLogSubType.User, 0, otherData);
			record.Literal = literal;
			((IDebugLog)this).AddDebugEntry(record);
		}

		void IDebugLog.AddDebugEntry(DebugLogType type)
		{
			((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, 
				DebugLogSubType.None, 0, null));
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

		/// <summary>Adds a literal string entry to the debug log as specified by the parameters provided.</summary>
		/// <param name="type">The type of debug message.</param>
		/// <param name="subtype">The sub type of debug message.</param>
		/// <param name="data">User defined data.</param>
		/// <param name="s">String to insert into the debug log.</param>
		/// <remarks>
		/// <para>Used to log custom user-defined information to the debug log.</para>
		/// <para></para>
		/// </remarks>
		public void AddDebugEntry(DebugLogType type, DebugLogSubType subtype,
			int data, string s)
		{
			byte[] otherData = Misc.StringToBytes(s);
			((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, subtype, data, otherData));
		}

		void IDebugLog.AddDebugEntry(DebugLogType type, DebugLogSubType subType,
			int data, string s, params object[] args)
		{
			((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, subType, 
				data, Misc.StringToBytes(string.Format(s, args))));
		}

		void IDebugLog.AddDebugEntry(DebugLogType type, DebugLogSubType subType, string s, 
			params object[] args)
		{
			((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, subType, 0, Misc.StringToBytes(string.Format(s, args))));
		}

		#endregion // AddDebugEntry

		#endregion // IDebugLog member implementations

		#region Functionality not for implementation

		/// <summary>Not implemented.</summary>
		public void ClearLog()
		{
			// Not implemented... Transport doesn't maintain a debug log, Client is responsible
			// for maintaining a log as records come in.
		}

		/// <summary>Not implemented.</summary>
		public void WriteLog()
		{
			// Not implemented... Transport doesn't maintain a debug log, Client is responsible
			// for maintaining a log as records come in.
		}

		#endregion // Functionality not for implementation

		// Implement ICloneable
		/// <summary>Creates a copy of the current instance.</summary>
		/// <returns>A copy of the current instance.</returns>
		public object Clone()
		{
			return ClonePrim();
		}

		/// <summary>
		/// Clones the current instance with the specified owner.
		/// </summary>
		/// <param name="owner">The owner of the debug log.</param>
		/// <returns></returns>
		public object Clone(ILoggable owner)
		{
			// The owner must be a WinsockPort because forwarding goes through the port's Owner.
			if (! (owner is WinsockPort))
			{
				throw new ArgumentException("owner must be of type WinsockPort", "owner");
			}

			DebugLogProxy clone = ClonePrim();
			clone._owner = (WinsockPort) owner;
			return clone;
		}

		// Implement Clone
		private DebugLogProxy ClonePrim()
		{
			// The clone starts with the original's port; Clone(owner) replaces it afterwards.
			DebugLogProxy dlp = new DebugLogProxy(this._owner);
			dlp.Enabled = this._Enabled;
			return dlp;
		}

	}

}
