using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// The CRC a ZModem transfer uses: what the peers negotiate, or one of the two.
	/// </summary>
	public enum CRCType
	{
		Autodetect = 0,
		Crc16,
		Crc32
	}
}
