using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// The kind of a debug log entry. DebugLogRecord formats an entry through two tables indexed
	/// by this value, so it stays below 39. The kinds that carry the most text stand where the
	/// tables print spaces: Status and Verbose (25, 32), and the long Header and Footer lines of a
	/// shared server log (35, 36).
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
		Status = 25,
		SelectDevice,
		Cancel,
		Error,
		Info,
		User,
		Warning,
		Verbose = 32,
		VerboseAlt,
		LineStatus,
		Header = 35,
		Footer = 36
	}
}
