using System;
using System.Runtime.InteropServices;

namespace DraraTix.TransPort.Structs
{
	/// <summary>
	/// Represents the COMSTAT Windows structure: the state of a comm device's queues.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct COMSTAT
	{
		/// <summary>ComStatFlags bits.</summary>
		internal uint Flags;
		/// <summary>Bytes received and not yet read.</summary>
		internal uint InQue;
		/// <summary>Bytes waiting to be sent.</summary>
		internal uint OutQue;
	}

	/// <summary>
	/// Represents the COMMCONFIG Windows structure. A class, so that it is passed by reference.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class COMMCONFIG
	{
		internal uint dwSize;
		internal ushort wVersion;
		internal ushort wReserved;
		internal DCB DCB;
		internal uint dwProviderSubType;
		internal uint dwProviderOffset;
		internal uint dwProviderSize;
		internal char wcProviderData;
	}

	/// <summary>
	/// Represents the COMMTIMEOUTS Windows structure (milliseconds).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct COMMTIMEOUTS
	{
		internal uint ReadIntervalTimeout;
		internal uint ReadTotalTimeoutMultiplier;
		internal uint ReadTotalTimeoutConstant;
		internal uint WriteTotalTimeoutMultiplier;
		internal uint WriteTotalTimeoutConstant;

		internal COMMTIMEOUTS(uint readInterval, uint readMultiplier, uint readConstant, uint writeMultiplier, uint writeConstant)
		{
			ReadIntervalTimeout = readInterval;
			ReadTotalTimeoutMultiplier = readMultiplier;
			ReadTotalTimeoutConstant = readConstant;
			WriteTotalTimeoutMultiplier = writeMultiplier;
			WriteTotalTimeoutConstant = writeConstant;
		}
	}

	/// <summary>
	/// Represents the COMMPROP Windows structure: what a comm device supports.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct COMMPROP
	{
		internal ushort wPacketLength;
		internal ushort wPacketVersion;
		internal uint dwServiceMask;
		internal uint dwReserved1;
		internal uint dwMaxTxQueue;
		internal uint dwMaxRxQueue;
		internal uint dwMaxBaud;
		internal uint dwProvSubType;
		internal uint dwProvCapabilities;
		internal uint dwSettableParams;
		internal uint dwSettableBaud;
		internal ushort wSettableData;
		internal ushort wSettableStopParity;
		internal uint dwCurrentTxQueue;
		internal uint dwCurrentRxQueue;
		internal uint dwProvSpec1;
		internal uint dwProvSpec2;
		internal char wcProvChar;
	}

	/// <summary>
	/// The Win32 error codes that the overlapped serial calls are checked against.
	/// </summary>
	internal sealed class ErrorHandling
	{
		private ErrorHandling() { }

		internal enum ErrorArguments
		{
			ERROR_INVALID_HANDLE = 6,
			ERROR_IO_PENDING = 997
		}
	}
}
