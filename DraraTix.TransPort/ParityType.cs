using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Parity of a serial line; the values are those of the DCB.
	/// </summary>
	public enum ParityType
	{
		None = 0,
		Odd = 1,
		Even = 2,
		Mark = 3,
		Space = 4
	}
}
