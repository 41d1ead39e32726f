namespace DraraTix.TransPort
{
	/// <summary>
	/// Determines the variant of YModem
	/// </summary>
	public enum YModemMode
	{
		/// <summary>Normal YModem mode.</summary>
		YModem = 0,
		/// <summary>YModemG (sends data continously, stopping on a negative acknowledgement).</summary>
		YModemG = 1
	}
}
