namespace DraraTix.TransPort
{

	/// <summary>
	/// The key to be tweaked.
	/// </summary>
	/// <remarks>These keys are only temporary: as soon as the program is shut down, the settings will revert to their default values.</remarks>
	public enum TweakKey
	{
		/// <summary>
		/// Ignores buffer size errors when an X, Y, or Z transfer tries to use a buffer size larger than what is supported internally. The batch mode requires a 16-bit unsigned number to represent the packet size, so any packet with a size larger than 65535 will be truncated. Only set this value if you know your remote host can handle the situation.
		/// </summary>
		/// <value>Use with a TRUE/FALSE value.</value>
		IgnoreBufferSizeError = 0,

		/// <summary>
		/// Sets WinSock's <c>SO_REUSEADDR</c> property. This allows the program to reuse a port that may be in a wait state, but this may result in connection instabilities.
		/// </summary>
		/// <value>Use with a TRUE/FALSE value.</value>
		WinsockAllowReuseAddress = 1,

		/// <summary>
		/// Tells WinSock to accept a zero-byte receive, which normally signifies the end of a connection.  This fixes a problem with Windows NT and Windows 98, in which Windows NT will only terminate the connection if the connection has been killed on the Windows 98 side (that is, through the <see cref="WindowsApplication.Tcp.TerminateConnection"/> method or through other means that force a non-graceful disconnect); also, by default, Windows 98 immediately discards the zero-byte receive, effectively ending the connection. This works somewhat hackishly: when this option is enabled, a receive for a single byte is always issued whenever there is no previously outstanding receive. If the connection isn't ready, the receive will return an <c>Operation canceled</c> error and we'll retry later; if it's ready, then we'll know because we'll receive a zero-byte receive.  The problem is that if this hack is enabled, a zero-byte-receive will always collide with the hack; also, if the remote host sends a single byte while we're waiting for a bigger packet, that single byte will be lost.
		/// </summary>
		/// <value>Use with a TRUE/FALSE value.</value>
		WinsockAcceptZeroEndReceive = 2

	}
}
