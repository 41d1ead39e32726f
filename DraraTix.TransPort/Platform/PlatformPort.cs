using System;
using System.Threading;
using System.Runtime.InteropServices;
using DraraTix.TransPort.Structs;
using SerialConstants = DraraTix.TransPort.Structs.Constants;

namespace DraraTix.TransPort.Platform
{
	#region PlatformPort
	/// <summary>
	/// Static wrappers over the native serial calls; every handle passed in must come from
	/// OpenPortDefault, since ReadFile, WriteFile and WaitCommEvent all pass an overlapped
	/// structure and need a handle opened for overlapped I/O.
	/// </summary>
	internal class PlatformPort
	{
		/// <summary>
		/// Private constructor so the class is used only through its static members.
		/// </summary>
		private PlatformPort(){}

		internal static bool CancelIo(IntPtr portHandle)
		{
			return DLLImports.CancelIo(portHandle);
		}

		internal static bool PurgeComm(IntPtr portHandle, uint flags)
		{
			return DLLImports.PurgeComm(portHandle, flags);
		}

		/// <summary>
		/// The config object is filled in place by the native call, so callers read the result from
		/// the same instance they pass in.
		/// </summary>
		internal static bool GetDefaultConfig(int comNumber, Structs.COMMCONFIG config)
		{
			string commName = PlatformPort.MakeCommName(comNumber);
			// The size passed is the marshalled size of the managed class, so the native call sees
			// a buffer exactly as large as the marshalled layout.
			uint size = (uint)Marshal.SizeOf(config);
			return DLLImports.GetDefaultCommConfig(commName, config, ref size);
		}

		internal static bool SetDefaultConfig(int comNumber, Structs.COMMCONFIG config)
		{
			string commName = PlatformPort.MakeCommName(comNumber);
			uint size = (uint)Marshal.SizeOf(config);
			return DLLImports.SetDefaultCommConfig(commName, config, size);
		}

		#region utility methods
		/// <summary>
		/// Builds the device name of the given COM port
		/// </summary>
		public static string MakeCommName(int comNumber)
		{
			// The \\.\ prefix is the device namespace form, which is needed for ports numbered 10
			// and above; for 3 this yields \\.\COM3.
			return string.Format(@"\\.\COM{0}", comNumber);
		}

		/// <summary>
		/// Opens a Comm port with normal COM settings
		/// </summary>
		internal static IntPtr OpenPortDefault(int comNumber)
		{
			string port = PlatformPort.MakeCommName(comNumber);

			// Share mode 0 opens the port exclusively, so a second open of the same port fails
			// while this handle lives; on failure the raw invalid-handle value is returned
			// unchecked.
			return DLLImports.CreateFile(
				port,
				SerialConstants.GENERIC_READ | SerialConstants.GENERIC_WRITE,
				0,
				IntPtr.Zero,
				SerialConstants.OPEN_EXISTING,
				SerialConstants.FILE_FLAG_OVERLAPPED,
				IntPtr.Zero
				);
		}

		/// <summary>
		/// On entry readCount is the number of bytes to ask for; on return it holds the bytes read,
		/// whether the read completed at once or went pending.
		/// </summary>
		internal static int ReadFile(IntPtr portHandle, 
			ref int readCount, byte[] buffer, 
			WaitHandle overlapResetEvent) 
		{
			int lastResult = 0;
			NativeOverlapped	overlap = new NativeOverlapped();
			// The allocation is rounded up to a multiple of 16 bytes rather than the exact
			// structure size.
			int nativeOverlappedLen = Misc.RoundToNext16(Marshal.SizeOf(overlap));
			IntPtr pOverlap;
			
			pOverlap = Marshal.AllocHGlobal(nativeOverlappedLen);
			
			try
			{
				overlap.OffsetLow = 0;
				overlap.OffsetHigh = 0;
				// The event must be attached before the structure is copied to native memory,
				// because the native call only sees the copied bytes.
				CompatibilityUtils.SetEventHandleHandle(ref overlap, overlapResetEvent);

				Marshal.StructureToPtr(overlap, pOverlap, true);
				
				if (!DLLImports.ReadFile(portHandle, buffer, readCount, out readCount, pOverlap))
				{
					lastResult = Marshal.GetLastWin32Error();
					if (lastResult == (int)ErrorHandling.ErrorArguments.ERROR_IO_PENDING)
					{
						// Blocks with no timeout until the event is signalled, so this call does
						// not return while the read is still outstanding.
						overlapResetEvent.WaitOne();
						// After a pending read the byte count is taken from the InternalHigh field
						// of the native overlapped structure, which follows the pointer-sized Internal.
						readCount = Marshal.ReadIntPtr(pOverlap, IntPtr.Size).ToInt32();
						lastResult = 0;
					}
				}
			}
			finally
			{
				// Keeps the managed structure reachable until the native memory is released.
				GC.KeepAlive(overlap);
				GC.KeepAlive(pOverlap);

				if (pOverlap != IntPtr.Zero) 
				{
					// This buffer came from Marshal.AllocHGlobal but is released with LocalFree,
					// so both must keep referring to the same heap.
					DLLImports.LocalFree(pOverlap);
					pOverlap = IntPtr.Zero;
				}
			}
			return lastResult;
		}
		/// <summary>
		/// Returns the event mask reported by the port, or 0 when the wait failed with an invalid
		/// handle, as after the port is closed; any other failure throws.
		/// </summary>
		internal static int WaitCommEvent(IntPtr portHandle, WaitHandle overlapResetEvent)
		{
			int dwCommEvent = 0;
			IntPtr lpOverlapped = IntPtr.Zero;
			NativeOverlapped overlapped = new NativeOverlapped();

			try
			{
				// Unlike ReadFile and WriteFile, this size is not rounded to 16.
				int dwSize = Marshal.SizeOf(overlapped);

				//Allocate memory for the overlapped structure and initialize the structure.
				lpOverlapped = Marshal.AllocHGlobal(dwSize);
				overlapped.OffsetLow = 0;
				overlapped.OffsetHigh = 0;
				CompatibilityUtils.SetEventHandleHandle(ref overlapped, overlapResetEvent);
			
				Marshal.StructureToPtr(overlapped, lpOverlapped, true);

				//Specify a set of events to be monitored for the port.
				DLLImports.SetCommMask(portHandle, SerialConstants.EV_CTS | SerialConstants.EV_DSR |
					SerialConstants.EV_ERR | SerialConstants.EV_BREAK | SerialConstants.EV_DSR
					| SerialConstants.EV_ERR | SerialConstants.EV_RING | SerialConstants.EV_RLSD
					| SerialConstants.EV_RXCHAR | SerialConstants.EV_TXEMPTY);

				// Wait for an event to occur for the port.
				// If WaitCommEvent fails then we must find out whether it failed because we're waiting for
				// an overlapped event to occur, or whether it's because we closed the port
				// If we closed it, and no event has occured, we just return zero event
				if(DLLImports.WaitCommEvent(portHandle, ref dwCommEvent, lpOverlapped) == false)
				{
					int messageRet = Marshal.GetLastWin32Error();

					if(messageRet == (int)ErrorHandling.ErrorArguments.ERROR_IO_PENDING)
					{
						// ERROR_IO_PENDING is not really an error. It means that no serial port event has occurred
						// but the Overlapped structure has been registered internally and will be set when a serial
						// port event occurs. This code is executed when the port is first opened and WaitForEvent
						// is called for the first time in this thread's context.
						
						// wait for the event to signal us
						overlapResetEvent.WaitOne();
					}
					else if(messageRet == (int)ErrorHandling.ErrorArguments.ERROR_INVALID_HANDLE)
					{
						// we get this error if we closed the port - don't freak out
						// do nothing (will return no event)
					}
					else
					{
						throw new ComPortException(ErrorCodes.ApiFailure);
					}
				}
			}
			finally
			{
				if(lpOverlapped != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(lpOverlapped);
					lpOverlapped = IntPtr.Zero;
				}
				
				GC.KeepAlive(overlapped);
				GC.KeepAlive(lpOverlapped);
			}
			
			// dwCommEvent passed as reference in call to WaitCommEvent(). If this event has occurred it will
			// have changed.
			
			return(dwCommEvent);
		}

		/// <summary>
		/// Returns 0 on success, or the Win32 error code; a zero handle returns
		/// ERROR_INVALID_HANDLE without touching the native API.
		/// </summary>
		internal static int WriteFile(IntPtr portHandle,byte[] buffer)
		{
			if (portHandle == IntPtr.Zero)
			{
				return (int)ErrorHandling.ErrorArguments.ERROR_INVALID_HANDLE;
			}

			// A fresh event is created on every call and is never closed here.
			AutoResetEvent writeOccuredEvent = new AutoResetEvent(false);

			NativeOverlapped	overlapped = new NativeOverlapped();
			int nativeOverlappedLen = Misc.RoundToNext16(Marshal.SizeOf(overlapped));
			IntPtr pinnedOverlapped = IntPtr.Zero;

			// LPTR asks LocalAlloc for fixed, zero-filled memory, so fields not set below start at
			// zero.
			pinnedOverlapped = DLLImports.LocalAlloc(DLLImports.LPTR, nativeOverlappedLen);

			overlapped.OffsetLow = 0;
			overlapped.OffsetHigh = 0;
			CompatibilityUtils.SetEventHandleHandle(ref overlapped, writeOccuredEvent);

			// false is passed because the block is newly allocated and holds no earlier structure
			// to release.
			Marshal.StructureToPtr(overlapped, pinnedOverlapped, false);

			int lastError = 0;

			try
			{
				uint bytesWritten = 0;
				if(DLLImports.WriteFile(portHandle,buffer,(uint)buffer.Length,out bytesWritten,pinnedOverlapped))
				{
					// write successful -- no more processing required
					lastError = 0;
				}
				else
				{
					lastError = Marshal.GetLastWin32Error();

					if(lastError == (int)ErrorHandling.ErrorArguments.ERROR_IO_PENDING)
					{
						// we always prepare for this result, but a write may complete 
						// fast enough for an overlapped-IO event to process
		
						// block on the event until write is complete
						writeOccuredEvent.WaitOne();
						lastError = 0;
					}
				}
			}
			finally
			{
				GC.KeepAlive(writeOccuredEvent);
				GC.KeepAlive(overlapped);
				// The buffer must stay reachable until the write completes, since the native side
				// may still be using it.
				GC.KeepAlive(buffer);

				if (pinnedOverlapped != IntPtr.Zero) 
				{
					DLLImports.LocalFree(pinnedOverlapped);
					pinnedOverlapped = IntPtr.Zero;
				}
			}
			return lastError;
		}
		#endregion
	}
	#endregion

}
