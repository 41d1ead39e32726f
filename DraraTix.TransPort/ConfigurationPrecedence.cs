using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Whose line settings win when a TapiDevice hands a ComPort the modem's line.
	/// </summary>
	public enum ConfigurationPrecedence
	{
		Tapi = 0,
		ComPort
	}
}
