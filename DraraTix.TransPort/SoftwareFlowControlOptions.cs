using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Determines which directions software flow control should be enabled.
	/// </summary>
	/// <remarks>This enumeration only determines which types of SWFC should be enabled by the driver; its use alone won't enable SWFC.</remarks>
	[Flags]
	public enum SoftwareFlowControlOptions
	{
		/// <summary>No options (default)</summary>
		None = 0,
		/// <summary>Receive; doesn't work</summary>
		Receive = 1,
		/// <summary>Transmit; doesn't work</summary>
		Transmit = 2,
		/// <summary>Both (same as Receive | Transmit); doesn't work</summary>
		Both = Receive | Transmit
	}
}
