using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// What a debug log entry is about; printed by name.
	/// </summary>
	public enum DebugLogType
	{
		None,
		Start,
		End,
		Error,
		Dispatch,
		Timer,
		Winsock,
		WinsockServer,
		Telnet,
		User,
		Protocol,
		StatusLight,
		Tapi,
		Wait,
		DataPacket
	}
}
