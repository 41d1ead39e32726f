using System;
using System.ComponentModel;

namespace DraraTix.TransPort
{
    /// <summary>
    /// Forwards debug log records to the owner of the port.
    /// </summary>
    internal class DebugLogProxy : IDebugLog, IDisposable, ICloneable
	{
        internal WinsockPort _owner;
        private bool _isDisposing = false;
        private bool _Enabled = true;

        /// <summary>
        /// DebugLogProxy class constructor.
        /// </summary>
        /// <param name="port">The port that will host the log</param>
        internal DebugLogProxy(WinsockPort port)
		{
            _owner = port;
		}

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
		
		/// <summary>
		/// Determines whether an existing file is appended to or overwritten
		/// </summary>
		public bool AppendToLog
		{
			// Setting the file options has no effect here, and their getters return constants.
			get{return(false);} 
			set{}
		}

		public bool Enabled
		{
			get
			{
				return(_Enabled);
			}
			set
			{
				_Enabled = value;
			}
		}

		public string FileName
		{
            get { return String.Empty; }
			set{}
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

		public bool LogHex
		{
            get { return false; }
			set{}
		}

		public bool LogAllHex
		{
            get { return false; }
			set{}
		}

		public bool LogToConsole
		{
			get { return false; }
			set{}
		}

        /// <summary>
        /// The port that owns this instance of DebugLogProxy
        /// </summary>
        [Browsable(false)]
        public ILoggable Owner
        {
            get { return _owner; }
        }

		public bool Verbose
		{
			get { return false; }
			set{}
        }
        #endregion

        #region AddDebugEntry
        /// <summary>
		/// Adds an array of DebugLogRecord instances to the log
		/// </summary>
		/// <param name="debugLogRecords">Log entries</param>
        void IDebugLog.AddRange(DebugLogRecord[] debugLogRecords)
        {
            // A disabled proxy drops records silently; nothing is buffered for later.
            if (_Enabled)
            {
                _owner.Owner.AddDebugRange(_owner, debugLogRecords);
            }
        }

		/// <summary>
		/// Adds a DebugLogRecord to the log
		/// </summary>
		/// <param name="debugLogRecord">Log entry</param>
		void IDebugLog.AddDebugEntry(DebugLogRecord debugLogRecord)
		{
			// The proxy does no design-mode or Verbose filtering here; that is left to the
			// receiver.
			if(_Enabled)
				_owner.Owner.AddDebugEntry(this._owner, debugLogRecord);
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
            byte[] otherData = Misc.StringToBytes(s);
            DebugLogRecord record = new DebugLogRecord(DebugLogType.User, DebugLogSubType.User, 0, otherData);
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
			((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, subtype, data , OtherData));	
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
		/// Does nothing; records are forwarded as they are added.
		/// </summary>
		public void ClearLog()
		{
		}

		/// <summary>
		/// Does nothing; records are forwarded as they are added.
		/// </summary>
		public void WriteLog()
		{
		}

        public object Clone()
        {
            return ClonePrim();
        }

        /// <summary>
        /// Only a WinsockPort can own a proxy, because records are forwarded through the port's
        /// Owner.
        /// </summary>
        public object Clone(ILoggable owner)
        {
            if (!(owner is WinsockPort))
            {
                throw new ArgumentException("owner must be of type WinsockPort", "owner");
            }

            DebugLogProxy newDebugLog = ClonePrim();

            //It may be the case that the debuglog object being copied is actually
            //being used by this library itself or by a UI Extender. By making the
            //owner property injectable, we make it possible to set the owner to 
            //the port being used internally or by the extender.
            newDebugLog._owner = (WinsockPort)owner;
            return newDebugLog; 
        }

        /// <summary>
        /// Only the Enabled flag is carried over; the disposing state starts false.
        /// </summary>
        private DebugLogProxy ClonePrim()
        {
            DebugLogProxy debugLog = new DebugLogProxy(this._owner);
            debugLog.Enabled = this._Enabled;
            return debugLog;
        }
    }
}
