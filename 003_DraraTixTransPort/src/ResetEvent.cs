using System;
using System.Threading;
using Platform = DraraTix.TransPort.Platform;

namespace DraraTix.TransPort
{
	/// <summary>
	/// this class encapsules methods defined in System.Threading.EventWaithandle which need to be used by this library.
	/// </summary>
	public class ResetEvent: IDisposable
	{
		///<summary>
		/// The number of milliseconds that a thread should wait for an incoming TAPI notification.
		///</summary>
		public const int WaitTimeout = 258;

		WaitHandle waitHandle = null;

		IntPtr _Handle			= IntPtr.Zero;
		bool _IsManualResetEvent = false;
		
		/// <summary>
		/// constructor of the class
		/// </summary>
		/// <param name="manualReset">Flag to indicate whether a manual-reset event (System.Threading.ManualResetEvent) or an auto-reset event (System.Threading.AutoResetEvent) is created</param>
		/// <param name="initialState">boolean variable to indicate the initial state of the waithandle</param>
		public ResetEvent(bool manualReset, bool initialState)
		{
			_IsManualResetEvent = manualReset;

			if (_IsManualResetEvent)
			{
				waitHandle = new ManualResetEvent( initialState);
			}
			else 
			{
				waitHandle = new AutoResetEvent(initialState);
			}

			// The handle is read once here and cached; later changes go through the Handle setter
			// so the cache and the wait handle stay in step.
			_Handle = CompatibilityUtils.GetWaitHandleHandle(waitHandle);
		}


		/// <summary>
		/// Releases all resources held by the current ResetEvent.
		/// </summary>
		public void Dispose()
		{
			if( waitHandle!=null)
				waitHandle.Close();
		}

		///<summary>
		/// Gets or sets the native operating system handle. 
		///</summary>		
		public IntPtr Handle
		{
			get
			{
				return _Handle;
			}
			set 
			{
				// Swaps the native handle inside the wrapped wait handle; the old handle is not
				// closed here.
				if (_Handle != value)
				{
					CompatibilityUtils.SetWaitHandleHandle(ref waitHandle, value);
					_Handle = value;
				}
			}
		}

		/// <summary>
		/// indicates what nature of event does this class represents.
		/// </summary>
		public bool IsManualResetEvent
		{
			get
			{
				return _IsManualResetEvent;
			}
		}



		/// <summary>
		///releases all the resources
		/// </summary>
		public void Close()
		{
			// Unlike Dispose, this does not check for null.
			waitHandle.Close();
		}
 
		/// <summary>
		/// Blocks the calling thread until the current System.Threading.WaitHandle receives a signal.
		/// </summary>
		///<returns>	true if the current instance receives a signal; otherwise, false.</returns>
		public bool WaitOne()
		{
			// -1 means an infinite wait.
			return WaitOne(-1);
		}

		/// <summary>
		/// blocks the calling thread for the specified time 
		/// </summary>
		/// <param name="timeoutMS">specified time in miliseconds</param>
		/// <returns>true if the current instance receives a signal; otherwise, false.</returns>
		/// <remarks>returns <b>false</b> if the function the does not return in the specified time</remarks>
		public bool WaitOne(int timeoutMS)
		{
			// false means the wait does not leave the synchronization context first.
			return waitHandle.WaitOne( timeoutMS, false);
		}
		


		/// <summary>
		/// wait till all the waithandles are signalled
		/// </summary>
		/// <param name="resetEvents">a list of <b>ResetEvent</b>s all of which need to be signalled</param>
		/// <returns>true if all the waithandles are signalled otherwise false</returns>
		public static bool WaitAll(ResetEvent[] resetEvents)
		{
			return WaitAll(resetEvents, -1);
		}

		/// <summary>
		/// wait till all the waithandles are signalled or the specified time out occurs
		/// </summary>
		/// <param name="resetEvents">a list of <b>ResetEvent</b>s all of which need to be signalled</param>
		/// <param name="timeoutMS">the time to wait in ms</param>
		/// <returns>true if all the waithandles are signalled within time-out otherwise false</returns>
		public static bool WaitAll(ResetEvent[] resetEvents, int timeoutMS)
		{
			// Each element must be non-null; a null entry throws here before any wait starts.
			WaitHandle[] waitHandles = new WaitHandle[resetEvents.Length];
			for(int i = 0; i < resetEvents.Length; i++)
			{
				waitHandles[i] = resetEvents[i].waitHandle;
			}

			return WaitHandle.WaitAll(waitHandles, timeoutMS, false);
		}
		
		/// <summary>
		/// returns the index of the first event signalled from the array of reset events passed
		/// </summary>
		/// <param name="resetEvents">array of <b>ResetEvent</b>s out of which one needs to be signalled</param>
		/// <returns>the index of the first <b>ResetEvent</b> signalled </returns>
		public static int WaitAny(ResetEvent[] resetEvents)
		{
			return WaitAny(resetEvents, -1);
		}

		/// <summary>
		/// returns the index of the first event signalled from the array of reset events passed or the specified timeout occurs
		/// </summary>
		/// <param name="resetEvents">array of <b>ResetEvent</b>s out of which one needs to be signalled</param>
		/// <param name="timeoutMS">the time to wait in milliseconds</param>
		/// <returns>the index of the first <b>ResetEvent</b> signalled </returns>
		public static int WaitAny(ResetEvent[] resetEvents,int timeoutMS)
		{
			WaitHandle[] waitHandles = new WaitHandle[resetEvents.Length];
			for(int i = 0; i < resetEvents.Length; i++)
			{
				waitHandles[i] = resetEvents[i].waitHandle;
			}

			// Returns the platform timeout value when the wait expires instead of an index.
			return WaitHandle.WaitAny(waitHandles, timeoutMS, false);
		}

		/// <summary>
		/// Sets the state of the event to signalled 
		/// </summary>
		public void Set()
		{
			// The cast must match the type created in the constructor, which the flag records.
			if (_IsManualResetEvent)
				((ManualResetEvent)waitHandle).Set();
			else
				((AutoResetEvent)waitHandle).Set();
		}

		
		/// <summary>
		/// Sets the state of the event to nonsignalled 
		/// </summary>
		public void Reset()
		{
			if (_IsManualResetEvent)
				((ManualResetEvent)waitHandle).Reset();
			else
				((AutoResetEvent)waitHandle).Reset();
		}

	}
}
