/*
 * Wraps a native event handle behind a WaitHandle-like API. The constructor creates the event as
 * auto- or manual-reset, Set and Reset change its state through EventModify, and the instance and
 * static wait methods call WaitForSingleObject or WaitForMultipleObjects. Dispose or Close
 * releases the handle.
 */
using System;
using System.Threading;

namespace DraraTix.TransPort
{
	/// <summary>Replaces the ManualResetEvent and AutoResetEvent classes which had nice problems of blowing up inside the CLR...</summary>
	/// <remarks>This class will also be somewhat faster...</remarks>
	public class ResetEvent : IDisposable
	{
		/// <summary>
		/// Return values of the native wait functions; only WaitTimeout is checked in this class.
		/// </summary>
		public const int WaitTimeout		= 258;
		public const int WAIT_OBJECT_0		= 0;
		public const int WAIT_ABANDONED		= 128;
	
		private enum EventFunction : int
		{
			Pulse	= 1,
			Reset	= 2,
			Set		= 3,
		}

		private bool _IsManualResetEvent;
		private IntPtr _Handle = IntPtr.Zero;

		public ResetEvent(bool manualReset, bool initialState)
		{
			_IsManualResetEvent = manualReset;
			try
			{
				// If creation throws, the exception is swallowed and _Handle stays IntPtr.Zero, so
				// later waits and sets act on a zero handle.
				_Handle = DLLImports.CreateEvent(IntPtr.Zero, manualReset, initialState, null);
			}
			catch (Exception)
			{
				// let the nulls/exceptions trickle back to the caller
			}
		}
		#region IDisposable Members
		public void Dispose()
		{
			if (_Handle != IntPtr.Zero)
			{
				IntPtr memToClean = _Handle;
				// The field is cleared before CloseHandle, so a second Dispose or Close finds Zero
				// and does nothing.
				_Handle = IntPtr.Zero;
				DLLImports.CloseHandle (memToClean);
			}
		}
		#endregion		
		
		public IntPtr Handle
		{
			get
			{
				return this._Handle;
			}
			set
			{
				this._Handle = value;
			}
		}
		
		public bool IsManualResetEvent
		{
			get
			{
				return this._IsManualResetEvent;
			}
		}
		public void Close()
		{
			Dispose ();
			GC.SuppressFinalize (this);
		}

		public bool WaitOne ()
		{
			return this.WaitOne (-1);
		}
		public bool WaitOne (int timeoutMS)
		{
			int whatWasReturned = DLLImports.WaitForSingleObject (this._Handle, timeoutMS);
			GC.KeepAlive(this);
			// Any result other than WaitTimeout counts as signalled, including WAIT_ABANDONED or a
			// failed wait; -1 waits forever.
			return (whatWasReturned != WaitTimeout) ? true : false;
		}

		public static int WaitAll (ResetEvent[] resetEvents)
		{
			return WaitAll (resetEvents, -1);
		}
		public static int WaitAll (ResetEvent[] resetEvents, int timeoutMS)
		{
			return ResetEvent.Wait (resetEvents, timeoutMS, true);
		}

		public static int WaitAny (ResetEvent[] resetEvents)
		{
			return ResetEvent.WaitAny (resetEvents, -1);
		}
		public static int WaitAny (ResetEvent[] resetEvents, int timeoutMS)
		{
			return ResetEvent.Wait (resetEvents, timeoutMS, false);
		}

		private static int Wait (ResetEvent[] resetEvents, int timeoutMS, bool waitAll)
		{
			IntPtr[] innerHandles = new IntPtr[resetEvents.Length];

			// iterate across the user's wait objects
			for (int i =0 ; i < resetEvents.Length; i ++)
			{
				// set up the array of IntPtrs to be passed to the _W32 API call
				innerHandles[i] = resetEvents[i].Handle;
			}

			int whatWasReturned = DLLImports.WaitForMultipleObjects(innerHandles.Length, innerHandles, waitAll, timeoutMS);

			for(int i =0 ; i < innerHandles.Length; i ++)
			{
				GC.KeepAlive (innerHandles[i]);
			}

			// Returns the raw native value; for WaitAny a signal on the third event gives
			// WAIT_OBJECT_0 + 2, so callers must compare against the constants.
			return whatWasReturned;
		}


		public void Set()
		{
			DLLImports.EventModify(this._Handle, (uint) EventFunction.Set);
			// Yields the rest of the time slice so a thread woken by the event can run sooner.
			Thread.Sleep(0);
		}
		public void Reset ()
		{
			DLLImports.EventModify(this._Handle, (uint) EventFunction.Reset);
			Thread.Sleep(0);
		}
	}
}
