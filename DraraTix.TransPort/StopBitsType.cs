namespace DraraTix.TransPort
{
	/// <summary>
	/// Serial port number of stop bits.
	/// </summary>
	public enum StopBitsType
	{
		/// <summary>One</summary>
		One = 0,
		/// <summary>One and a half</summary>
		OnePointFive = 1,
		/// <summary>Two</summary>
		Two = 2
	}
}
