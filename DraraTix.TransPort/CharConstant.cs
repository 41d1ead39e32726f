using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// The ASCII control characters, for Put(params object[]).
	/// </summary>
	public enum CharConstant : byte
	{
		NUL = 0x00, SOH, STX, ETX, EOT, ENQ, ACK, BEL, BS, HT, LF, VT, FF, CR, SO, SI,
		DLE, DC1, DC2, DC3, DC4, NAK, SYN, ETB, CAN, EM, SUB, ESC, FS, GS, RS, US,
		DEL = 0x7F
	}
}
