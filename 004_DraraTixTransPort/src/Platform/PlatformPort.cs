using System;
using System.Threading;
using System.Runtime.InteropServices;
using DraraTix.TransPort.Structs;
using DraraTix.TransPort.Platform;

namespace DraraTix.TransPort.Platform
{
	/// <summary>
	/// Summary description for PlatformPort.
	/// </summary>
	internal class PlatformPort
	{
		private PlatformPort()
		{
		}
	        
		#region CancelIo
		internal static bool CancelIo(IntPtr portHandle)
		{
			// Always returns false on this platform; callers get no I/O cancelled.
			return false;						// currently has no meaning in WM
		}
		#endregion
		#region PurgeComm
		internal static bool PurgeComm(IntPtr portHandle, uint flags)
		{

			try
			{
				// The import may not exist on every device; a missing entry point is reported as
				// failure rather than thrown.
				return DLLImports.PurgeComm(portHandle, flags);
			}
			catch (MissingMethodException)
			{
				return false;
			}

		}
		#endregion
		#region GetDefaultCommConfig
		internal static bool GetDefaultConfig(int comNumber, COMMCONFIG config)
		{
			// no COMMCONFIG support under .NETCF
			return false;
		}
		#endregion
		#region SetDefaultCommConfig
		internal static bool SetDefaultConfig(int comNumber, COMMCONFIG config)
		{
			// no COMMCONFIG support under .NETCF
			return false;
		}
		#endregion
		
		public static string MakeCommName(int comNumber)
		{
			return string.Format("COM{0}:", comNumber);
		}
		            

		#region OpenPortDefault
		internal static IntPtr OpenPortDefault(int comNumber)
		{
			// 0xC0000000 asks for read and write access; share mode 0 opens the port exclusively,
			// and disposition 3 fails unless the port already exists.
			return DLLImports.CreateFile(
				PlatformPort.MakeCommName(comNumber), 0xC0000000,
				0,							// dwShareMode			... like locks on NTFS
				IntPtr.Zero,				// [optional] security attributes
				3,							// dwCreationDisposition...existing only
				0,							// dwFlagsAndAttributes	... like last access time, et al
				IntPtr.Zero);				// hTemplateFile		... template file
		}
		#endregion
		#region ReadFile
		internal static int ReadFile(IntPtr portHandle, ref int readCount, byte[] buffer, System.Threading.WaitHandle overlapResetEvent)
		{
            int lastError=0;

            // readCount goes in as the number of bytes requested and comes back as the number
            // read.
            if(DLLImports.ReadFile (portHandle, buffer, readCount, out readCount, IntPtr.Zero) == false)
            {
                lastError = Marshal.GetLastWin32Error();
                // Win32 errors are returned negated so callers can tell them apart from 0, which
                // means success.
                return -lastError;
            }

			// Keeps the buffer reachable until the native read has finished with it.
			GC.KeepAlive(buffer);
            return lastError;
		}
		#endregion
		#region WaitCommEvent
		internal static int WaitCommEvent(IntPtr portHandle, System.Threading.WaitHandle overlapResetEvent)
        {
			// The mask is set again on every call, so each wait covers receive, line-status, error
			// and transmit-empty events.
			if (DLLImports.SetCommMask(portHandle, 
                EVENTMASKFLAGS.EV_BREAK | EVENTMASKFLAGS.EV_RXCHAR | EVENTMASKFLAGS.EV_RING | EVENTMASKFLAGS.EV_RLSD | 
                EVENTMASKFLAGS.EV_DSR | EVENTMASKFLAGS.EV_CTS | EVENTMASKFLAGS.EV_TXEMPTY | EVENTMASKFLAGS.EV_ERR) == false)
			{
				Marshal.GetLastWin32Error();
				throw new ComPortException(ErrorCodes.ApiFailure);
			}

            int lastError;
            int actual=0;
            
            if(DLLImports.WaitCommEvent(portHandle, ref actual, IntPtr.Zero) == false)
            {
                lastError = Marshal.GetLastWin32Error();
                return -lastError;
            }
            // On success this is the bitmask of events that fired; a negative value is a negated
            // Win32 error.
            return actual;
        }
		#endregion
		#region WriteFile
		internal static int WriteFile(IntPtr portHandle, byte[] buffer)
		{
			if (portHandle == IntPtr.Zero)
			{
				// A zero handle returns the positive code 6 without calling the API, unlike API
				// failures, which come back negative.
				return 6;
			}

			uint bytesWritten = 0;
			int lastError = 0;
			try
			{
				if (DLLImports.WriteFile(portHandle, buffer, (uint)buffer.Length, out bytesWritten /* Pass null here for async write */, IntPtr.Zero))
				{
					return 0; // dwSuccess
				}
				else
				{
					// Find out what happened (rather imporantly, why)
					// GetLastError has to be called immediately after failure to make sure
					// we read the correct value (anything could set the value).
					lastError = -Marshal.GetLastWin32Error();
				}
			}
			finally
			{
				GC.KeepAlive(buffer);
			}

			return lastError;
		}
		#endregion
	}
}
