using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// The library's error codes, carried by its exceptions. Socket errors (10000-11999) are cast
	/// into this type too, so its own values stay clear of that range.
	/// </summary>
	public enum ErrorCodes
	{
		Unspecified = 0,
		ApiFailure,
		AlreadyOpen,
		PortClosed,
		CloseDeadlock,
		DeviceNotExist,
		NoPort,
		NoComNumber,
		InvalidComNumber,
		InvalidBaud,
		InvalidDataBits,
		InvalidParity,
		InvalidStopBits,
		InvalidBufferSize,
		InvalidBufferThreshold,
		InvalidModemStatus,
		InvalidDataPacket,
		WaitForInDispatcher,
		TapiInitialize,
		NoTapiDevice,
		SelectedDeviceNotFound,
		WinsockNotConnected,
		SocketException,
		/// <summary>The host name could not be resolved (WSAHOST_NOT_FOUND).</summary>
		BadAddress = 11001
	}
}
