/*
 * Declares the debug log that every ILoggable component exposes as Log, whether it is the
 * component's own DebugLog or a DebugLogProxy shared with others. Entries arrive as ready
 * DebugLogRecord objects, as plain text, or as a type and subtype with an optional number, bytes
 * or format text. Settings cover the file name, appending, hex output, console output and
 * verbosity. ClearLog and WriteLog act on the log as a whole.
 */
using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// A debug log: the component's own (DebugLog) or one shared with others (DebugLogProxy).
	/// </summary>
	public interface IDebugLog : IDisposable, ICloneable
	{
		#region properties
		bool AppendToLog { get; set; }
		bool Enabled { get; set; }
		string FileName { get; set; }
		bool LogHex { get; set; }
		bool LogAllHex { get; set; }
		bool LogToConsole { get; set; }
		bool Verbose { get; set; }
		bool IsDisposing { get; set; }
		ILoggable Owner { get; }
		#endregion

		#region methods
		void AddRange(DebugLogRecord[] debugLogRecords);
		void AddDebugEntry(DebugLogRecord debugLogRecord);
		void AddDebugEntry(string s);
		void AddDebugEntry(string s, bool literal);
		void AddDebugEntry(DebugLogType type);
		void AddDebugEntry(DebugLogType type, DebugLogSubType subtype);
		void AddDebugEntry(DebugLogType type, DebugLogSubType subtype, int data);
		void AddDebugEntry(DebugLogType type, DebugLogSubType subtype, int data, byte[] bytes);
		void AddDebugEntry(DebugLogType type, DebugLogSubType subtype, int data, string s);
		void AddDebugEntry(DebugLogType type, DebugLogSubType subType, int data, string s, params object[] args);
		void AddDebugEntry(DebugLogType type, DebugLogSubType subType, string s, params object[] args);
		void ClearLog();
		void WriteLog();
		/// <summary>
		/// Owner has no setter, so the only way to give a copy a different owner is this overload;
		/// the inherited ICloneable.Clone takes no owner.
		/// </summary>
		object Clone(ILoggable owner);
		#endregion
	}
}
