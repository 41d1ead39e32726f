using System;
using System.Threading;
namespace DraraTix.TransPort
{
	/// <summary>
	/// A Reset event class that conforms to the WaitHandle class in the System namespace, for Unmanaged Code.
	/// </summary>
	public class ResetEvent : IDisposable
	{		
		#region Internal Structures
		/// <summary>
		/// Function codes for EventModify: 1 pulses, 2 resets and 3 sets the event.
		/// </summary>
		private enum EventFunction : int
		{
			Pulse = 1,
			Reset = 2,
			Set = 3
		}

		#endregion
		#region Constants
		/// <summary>
		/// Timeout constant WAIT_TIMEOUT
		/// </summary>
		public const int WaitTimeout  = 258;
		/// <summary>
		/// Wait Objec constant WAIT_OBJECT_0
		/// </summary>
		public const int WAIT_OBJECT_0 = 0;
		/// <summary>
		/// Wait Abandoned constant WAIT_ABANDONED
		/// </summary>
		public const int WAIT_ABANDONED = 128;
		#endregion
		#region Member Variables
		private IntPtr _Handle = IntPtr.Zero;
		private bool _IsManualResetEvent = false;
		#endregion
		#region Constructor
		/// <summary>
		/// Creates a Reset Event.
		/// </summary>
		/// <param name="manualReset">If false, it creates an auto reset event.</param>
		/// <param name="initialState">Whether it is a signalled (true), or unsignalled (false) event.</param>
		public ResetEvent(bool manualReset, bool initialState)
		{
			_IsManualResetEvent = manualReset;
			// Errors are swallowed, so a failed creation leaves Handle at IntPtr.Zero and later
			// waits act on that zero handle.
			try
			{

				_Handle = DLLImports.CreateEvent(
					IntPtr.Zero, 
					manualReset, 
					initialState,
					null);

			}
			catch(Exception)
			{
			}
		}
		#endregion
		#region Destructor
		/// <summary>
		/// Disposes of the event handle.
		/// </summary>
		public void Dispose()
		{
			if (_Handle != IntPtr.Zero)
			{
				// The field is cleared before closing so a repeated Dispose or Close does not
				// close the same handle twice.
				IntPtr handle = _Handle;
				_Handle = System.IntPtr.Zero;
				DLLImports.CloseHandle(handle);
			}
		}
		#endregion
		#region Public Properties

		/// <summary>
		/// Corresponds to the WaitHandle.Handle
		/// </summary>
		public IntPtr Handle
		{
			get
			{
				return _Handle;
			}
			// Replacing the handle does not close the previous one; ownership moves to whoever
			// assigned it.
			set
			{
				_Handle = value;
			}
		}


		/// <summary>
		/// Returns true if it is a manual reset event.
		/// </summary>
		public bool IsManualResetEvent
		{
			get
			{
				return this._IsManualResetEvent;
			}
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Corresponds to WaitHandle.Close.
		/// </summary>
		public void Close()
		{
			Dispose();
			System.GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Works like WaitHandle.WaitOne.
		/// </summary>
		public bool WaitOne()
		{
			return WaitOne(Timeout.Infinite);
		}

        /// <summary>
        /// Works like WaitHandle.WatOne.
        /// </summary>
        /// <param name="timeoutMS">Amount of time to wait.</param>
        /// <returns>Returns false when the specified amount of time has passed without the event being signalled.</returns>
		public bool WaitOne(int timeoutMS)
		{
			// Any result other than a timeout counts as signalled, including WAIT_ABANDONED and a
			// failed wait.
			int ret = DLLImports.WaitForSingleObject(_Handle, timeoutMS);
			// Keeps this object alive until the native wait returns, so the handle is not released
			// while it is in use.
			System.GC.KeepAlive(this);
			return ret != ResetEvent.WaitTimeout;
		}

		/// <summary>
		/// Works like WaitHandle.WaitAll.
		/// </summary>
		/// <param name="resetEvents">An array of events to wait for.</param>
		public static int WaitAll(ResetEvent[] resetEvents)
		{
			return WaitAll(resetEvents, Timeout.Infinite);
		}

        /// <summary>
        /// Works like WaitHandle.WaitAll.
        /// </summary>
        /// <param name="resetEvents">An array of events to wait for.</param>
        /// <param name="timeoutMS">Amount of time to wait before returning</param>
		public static int WaitAll(ResetEvent[] resetEvents, int timeoutMS)
		{
			return Wait(resetEvents, timeoutMS, true);
		}

        /// <summary>
        /// Works like WaitHandle.WaitAny.
        /// </summary>
        /// <param name="resetEvents">An array of events to wait for.</param>
		public static int WaitAny(ResetEvent[] resetEvents)
		{
			return WaitAny(resetEvents, Timeout.Infinite);
		}

        /// <summary>
        /// Works like WaitHandle.WaitAny.
        /// </summary>
        /// <param name="resetEvents">An array of events to wait for.</param>
        /// <param name="timeoutMS">Amount of time to wait before returning</param>
		public static int WaitAny(ResetEvent[] resetEvents, int timeoutMS)
		{
			return Wait(resetEvents, timeoutMS, false);		
		}

		/// <summary>
		/// Returns the raw WaitForMultipleObjects result; with waitAll false, WAIT_OBJECT_0 plus an
		/// index names the first signalled event in the array.
		/// </summary>
		private static int Wait(ResetEvent[] resetEvents, int timeoutMS, bool waitAll)
		{
			IntPtr[] ptrs = new IntPtr[resetEvents.Length];
			int i=0;
			for(;i<resetEvents.Length;i++)
			{
				ptrs[i] = resetEvents[i].Handle;
			}
			
			int ret = DLLImports.WaitForMultipleObjects(ptrs.Length, ptrs, waitAll, timeoutMS);
			for (i = 0; i < ptrs.Length; i++)
				GC.KeepAlive(ptrs[i]);
			
			return ret;
		}

        /// <summary>
        /// Corresponds to WaitHandle.Set
        /// </summary>
		public void Set()
		{
			DLLImports.EventModify(_Handle, (uint)EventFunction.Set);
			// Yields the processor so a thread woken by the change can run at once.
			System.Threading.Thread.Sleep(0);
		}

        /// <summary>
        /// Works like WaitHandle.Reset.
        /// </summary>
		public void Reset()
		{
			DLLImports.EventModify(_Handle, (uint)EventFunction.Reset);
			System.Threading.Thread.Sleep(0);
		}
		#endregion
	}
}
