namespace DraraTix.TransPort
{
	/// <summary>
	/// Identifies the different XModem-type transfer modes.
	/// </summary>
	public enum XModemMode
	{
		/// <summary>
		/// Standard xmodem
		/// </summary>
		XModem = 0,
		/// <summary>
		/// XModem-1K variant
		/// </summary>
		XModem1K = 1,
		/// <summary>
		/// XModem-CRC variant
		/// </summary>
		XModemCrc = 2
	}
}
