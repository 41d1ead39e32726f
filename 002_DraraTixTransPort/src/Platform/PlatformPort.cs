/*
 * Wraps the serial-port imports into small static calls for opening a COM port by number, reading,
 * writing, waiting for comm events and purging queues. Each import is called with a null
 * OVERLAPPED pointer, so every call blocks until it finishes. Failures are reported as negated
 * Win32 error codes, so 0 or a positive event mask means success.
 */
using System;
using DraraTix.TransPort;
using DraraTix.TransPort.Structs;
using System.Threading;
using System.Runtime.InteropServices;

namespace DraraTix.TransPort.Platform
{
	internal class PlatformPort
	{
		private PlatformPort()
		{
			// disable default constructor
		}

		internal static bool CancelIo(IntPtr portHandle)
		{
			return false;
		}

		/// <summary>
		/// A MissingMethodException from the import comes back as false.
		/// </summary>
		internal static bool PurgeComm(IntPtr portHandle, uint flags)
		{
			try
			{
				return DLLImports.PurgeComm(portHandle, flags);
			}
			catch(MissingMethodException)
			{
				return false;
			}
		}

		internal static bool GetDefaultConfig(int comNumber, COMMCONFIG config)
		{
			return false;
		}

		internal static bool SetDefaultConfig(int comNumber, COMMCONFIG config)
		{
			return false;
		}

		/// <summary>
		/// For example, 3 gives "COM3:", the device-name form passed to CreateFile.
		/// </summary>
		public static string MakeCommName(int comNumber)
		{
			return string.Format("COM{0}:", comNumber);
		}

		/// <summary>
		/// Opens the port for exclusive use; on failure CreateFile returns INVALID_HANDLE_VALUE
		/// rather than IntPtr.Zero.
		/// </summary>
		internal static IntPtr OpenPortDefault(int comNumber)
		{
			return DLLImports.CreateFile(
				MakeCommName(comNumber),
				0x80000000 | 0x40000000, // GENERIC_READ | GENERIC_WRITE,
				0, // DO NOT SHARE PORT, ZERO = NO SHARING
				IntPtr.Zero, // security (None)
				3, // OPEN_EXISTING
				0,
				IntPtr.Zero);
		}

		/// <summary>
		/// readCount goes in as the number of bytes to request and comes back as the number read;
		/// the result is 0 on success or the negated Win32 error, e.g. -5 for error 5.
		/// </summary>
		internal static int ReadFile(IntPtr portHandle, ref int readCount, byte[] buffer, WaitHandle overlapResetEvent)
		{
			int lastError = 0;

			if (!DLLImports.ReadFile(portHandle, buffer, readCount,
				out readCount, IntPtr.Zero))
			{
				lastError = Marshal.GetLastWin32Error();
				return -lastError;
			}

			GC.KeepAlive(buffer);

			return lastError;
		}


		/// <summary>
		/// Sets the event mask before every wait, then blocks until an event fires; returns the
		/// mask of events seen or a negated Win32 error, and throws ComPortException if the mask
		/// cannot be set.
		/// </summary>
		internal static int WaitCommEvent(IntPtr portHandle, WaitHandle overlapResetEvent)
		{
			int mask = 0;

			if (!DLLImports.SetCommMask(portHandle, 0x000001FD))
			{
				Marshal.GetLastWin32Error();
				throw new ComPortException(ErrorCodes.ApiFailure);
			}

			if (!DLLImports.WaitCommEvent(portHandle, ref mask, 
				IntPtr.Zero))
			{
				int lastError = Marshal.GetLastWin32Error();
				return -lastError;
			}

			return mask;

		}

		/// <summary>
		/// Writes the whole buffer in one blocking call; returns 0 on success, a negated Win32
		/// error on failure, and 6 for a zero handle, while a null buffer throws at buffer.Length.
		/// </summary>
		internal static int WriteFile(IntPtr portHandle, byte[] buffer)
		{
			if (portHandle == IntPtr.Zero)
			{
				return 6;
			}

			int lastError = 0;
			try
			{

				uint dwWritten = 0;
				if (!DLLImports.WriteFile(portHandle, buffer, (uint) buffer.Length, out dwWritten, 
					IntPtr.Zero))
				{
					lastError = -Marshal.GetLastWin32Error();
				}
			}
			finally
			{
				GC.KeepAlive(buffer);
			}

			return lastError;
		}
	}
}
