using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// The errors a file transfer reports through its Error event.
	/// </summary>
	public enum ProtocolError
	{
		None = 0,
		Cancelled,
		BadBlockNumber,
		BadCrc,
		BadData,
		MissingSoh,
		Timeout,
		PortClosed
	}
}
