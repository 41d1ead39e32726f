namespace DraraTix.TransPort
{
	/// <summary>
	/// See the name chart for definitions of the lights.
	/// </summary>
	public enum StatusLightType
	{
		/// <summary>No light at all.</summary>
		None = 0,
		/// <summary>RS232 signal detected.</summary>
		Break = 1,
		/// <summary>CTS line status.</summary>
		CTS = 2,
		/// <summary>DCD line status.</summary>
		DCD = 3,
		/// <summary>DSR line status.</summary>
		DSR = 4,
		/// <summary>DTR line status.</summary>
		DTR = 5,
		/// <summary>Line error detected.</summary>
		Error = 6,
		/// <summary>Ring line status.</summary>
		Ring = 7,
		/// <summary>RTS line status.</summary>
		RTS = 8,
		/// <summary>Data receive in progress.</summary>
		RX = 9,
		/// <summary>Data transmit in progress.</summary>
		TX = 10
	}
}
