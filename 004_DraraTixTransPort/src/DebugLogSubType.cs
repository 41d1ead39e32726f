using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// The kind of a debug log entry. DebugLogRecord formats an entry through two tables indexed
	/// by this value, so it stays below 39; the text-carrying kinds stand where the tables print
	/// spaces (25, 32, 35 and 36).
	/// </summary>
	public enum DebugLogSubType
	{
		None = 0,
		Start,
		End,
		ThreadStart,
		ThreadExit,
		Add,
		Remove,
		Clear,
		Enable,
		Disable,
		Change,
		Config,
		Config_Open,
		Event,
		Expired,
		Timeout,
		Match,
		Wait,
		ReadCom,
		WriteCom,
		Connect,
		Dial,
		Answer,
		Hangup,
		Command,
		Error = 25,
		SelectDevice,
		Cancel,
		Header,
		Footer,
		User,
		Info,
		Status = 32,
		Warning,
		LineStatus,
		Verbose = 35,
		VerboseAlt = 36
	}
}
