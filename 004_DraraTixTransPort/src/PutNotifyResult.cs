/*
 * An IAsyncResult whose completion flags are set by internal code and whose wait handle comes from
 * a ResetEvent created on first use.
 */
using System;
using System.Threading;

namespace DraraTix.TransPort
{
	public class PutNotifyResult : IAsyncResult
	{
		internal bool _CompletedSynchronously;
		internal bool _IsCompleted;
		object _AsyncState;
		internal ResetEvent _ResetEvent;

		public object AsyncState { get { return _AsyncState; } }

		public bool CompletedSynchronously { get { return _CompletedSynchronously; } }

		public WaitHandle AsyncWaitHandle
		{
			// Each call creates a new WaitHandle around the same underlying handle, manual or auto
			// reset to match the event. Reading ResetEvent first makes sure the event exists
			// before its Handle is used.
			get
			{
				WaitHandle hEvent = null;
				if (ResetEvent.IsManualResetEvent) 
					hEvent = new ManualResetEvent(false); 
				else 
					hEvent = new AutoResetEvent(false);
					
				CompatibilityUtils.SetWaitHandleHandle(ref hEvent,_ResetEvent.Handle);
				return hEvent;
			}
		}


		

		public bool IsCompleted { get { return _IsCompleted; } }

		public ResetEvent ResetEvent 
		{ 
			get 
			{ 
				if (_ResetEvent == null) _ResetEvent = new ResetEvent(false, false); 
				return _ResetEvent;
			} 
		}

	}

}
