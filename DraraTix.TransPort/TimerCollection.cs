/*
 * Keeps a list of TimerTrigger objects keyed by integer handles and runs one background thread
 * that raises the port's timer-expired event when an enabled timer's deadline passes. The thread
 * sleeps on _TimerResumeEvent for as long as the nearest pending deadline allows. Enabling,
 * disabling or changing a timer, adding an enabled one, and the port opening or closing all set
 * that event, so the thread rescans at once. On close, _PortIsOpen goes false and the event is
 * signalled, so the loop exits and clears _TimerThread for the next start.
 */
using System;
using System.Collections;
using System.Threading;
using DraraTix.TransPort.Platform;
namespace DraraTix.TransPort
{
	#region TimerCollection class
	public class TimerCollection: CollectionBase, ICloneable
	{
		internal IPort _Port;
		internal bool _PortIsOpen = false;
		/// <summary>
		/// Handles start at 1 and only grow, so Add never gives out a removed timer's handle again.
		/// </summary>
		internal int NextHandle = 1;
		/// <summary>
		/// Shared wake-up signal for TimerThread; each Set makes it rescan the list and recompute
		/// its wait.
		/// </summary>
		internal ResetEvent _TimerResumeEvent = null;
		private Thread _TimerThread = null;
		internal TimerCollection(IPort port )
		{
			_Port = port;
			_Port.PortOpenClose += new PortOpenCloseEventHandler(this._port_PortOpenClose);
			_Port.PortClosing += new PortClosingEventHandler(_port_PortClosing);
			_TimerResumeEvent = new ResetEvent(false, false );
		}

		internal IPort Port
		{
			set
			{
				// Only the PortOpenClose subscription moves to the new port; the PortClosing
				// handler attached in the constructor stays on the old one.
				if (_Port != value)
				{
					_Port.PortOpenClose -= new PortOpenCloseEventHandler(this._port_PortOpenClose);
					_Port = value;
					_Port.PortOpenClose += new PortOpenCloseEventHandler(this._port_PortOpenClose);
				}
			}
		}

		private void timerTrigger_TimerTriggerEnabledChanged(int handle, bool enabled)
		{
			if (enabled)
				((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Enable, handle);
			else
				((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Disable, handle);
			_TimerResumeEvent.Set();
		}

		private void timerTrigger_TimerTriggerDurationChanged(int handle, TimeSpan duration)
		{
			((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Change, handle, duration.ToString());
			_TimerResumeEvent.Set();
		}

		private void _port_PortOpenClose(object sender, PortOpenCloseEventArgs e)
		{
			_PortIsOpen = e.Open;
			if (_PortIsOpen)
			{
				StartTimerThread();
				foreach (TimerTrigger timer in List )
				{
					//Reset timers when port is opened
					if (timer.Enabled)
					{
						timer.Enabled = false;
						timer.Enabled = true;
					}
				}
			}
			else
				_TimerResumeEvent.Set();
		}


		private void _port_PortClosing(object sender, EventArgs e)
		{
			// Let the timer thread know that the port no longer exists
			_PortIsOpen = false;
			// Before the thread has been created there is nothing to wake.
			if( _TimerThread != null && _TimerResumeEvent != null )
				_TimerResumeEvent.Set();
		}


		internal void StartTimerThread()
		{
			// A null _TimerThread means no loop is running, either because it was never started or
			// because it exited after a close; otherwise a Set is enough to make the running loop
			// rescan.
			if (_TimerThread == null)
			{
				((ILoggable)_Port).Log.AddDebugEntry( DebugLogType.Timer, DebugLogSubType.ThreadStart, "TimerThread start", DLLImports.SafeGetCurrentThreadId() );
				_TimerThread = new Thread(new ThreadStart(TimerThread));
				Platform.Threading.SetupThread( _TimerThread, "Timer thread" );
				_TimerThread.Priority = ThreadPriority.Normal;
				_TimerThread.Start();
			}
			else
			{
				((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Verbose, "StartTimerThread resuming thread");
				_TimerResumeEvent.Set();
			}
		}

		internal void TimerThread()
		{
			TimeSpan ts = TimeSpan.MaxValue;
			// -1 waits with no limit until the first wake-up, since no deadline is known yet.
			int timeout = -1;
			while (_PortIsOpen)
			{
				_TimerResumeEvent.WaitOne(timeout);
				if (!_PortIsOpen)
					break;
				// Resetting ts on each pass lets the scan below pick the nearest remaining
				// deadline afresh.
				ts = TimeSpan.MaxValue;  //Reset
				// Check for any expired timers...
				// A snapshot, taken under the lock that Add and Remove hold, since timers may be
				// added or removed on other threads meanwhile.
				object[] timers;
				lock (InnerList.SyncRoot)
					timers = InnerList.ToArray();
				foreach (TimerTrigger listed in timers)
				{
					TimerTrigger timer = listed;
					if (timer.Enabled && timer._Timeout <= DateTime.Now  )
					{
						((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Expired, timer.Handle);

						// Disarm the timer, or re-arm it when auto reenabling
						timer.Enabled = timer.AutoReenable;
										
						// Fire the event
						TimerExpiredEventArgs te = new TimerExpiredEventArgs( ref timer );
						// Handlers run on this timer thread; if _PortIsOpen turned false
						// meanwhile, the scan stops at once.
						_Port.DoTimerExpired( te );
						if (!_PortIsOpen)
							break;
					}
					if (timer.Enabled && timer._Timeout.Subtract(DateTime.Now).Ticks < ts.Ticks)
					{
						ts = timer._Timeout.Subtract(DateTime.Now);
						// A tick is 100 ns, so ticks/10/1000 gives milliseconds: 2.5 s left is
						// 25,000,000 ticks, which gives a 2500 ms wait. A deadline already passed
						// gives a negative span, which is clamped to 0 so the next wait returns at
						// once.
						timeout = (int)Math.Max(0, ts.Ticks / 10 / 1000);
					}
				}
			}
			// Clearing the field lets StartTimerThread create a new thread on the next open.
			_TimerThread = null;
		}

		public bool TimerExists(int handle)
		{
			for (int i=0; i<Count; i++)
			{
				if (((TimerTrigger)List[i]).Handle==handle)
				{
					return true;
				}
			}
			return false;
		}

		public int Add(TimerTrigger timerTrigger)
		{
			timerTrigger._handle = NextHandle;
			NextHandle++;
			TimeSpan duration = timerTrigger.Duration;
			// A zero or negative duration can't be armed, so the timer is stored disabled whatever
			// it was built with.
			if (duration.Ticks <= 0)
				timerTrigger._Enabled = false;
			lock (InnerList.SyncRoot)
				List.Add(timerTrigger as object);
			timerTrigger.TimerTriggerEnabledChanged += new TimerTrigger.TimerTriggerEnabledChangedHandler(timerTrigger_TimerTriggerEnabledChanged);
			timerTrigger.TimerTriggerDurationChanged += new TimerTrigger.TimerTriggerDurationChangedHandler(timerTrigger_TimerTriggerDurationChanged);
			// Only an enabled timer starts or wakes the thread.
			if (timerTrigger.Enabled)
				StartTimerThread();

			((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Add, timerTrigger.Handle, Misc.StringToBytes(timerTrigger.Duration.Duration().ToString()));
			return timerTrigger.Handle;
		}

		public int Add(TimeSpan duration)
		{
			return this.Add( new TimerTrigger(duration) );
		}
		public int Add(TimeSpan duration, bool enabled)
		{
			return this.Add( new TimerTrigger(duration, enabled) );
		}

		public int Add(TimeSpan duration, bool enabled, bool autoReenable)
		{
			return this.Add( new TimerTrigger(duration, enabled, autoReenable) );
		}

		public void Remove(int handle)
		{
			// The lock covers the whole loop, and returning from inside it releases the lock.
			lock (InnerList.SyncRoot)
			for (int i=0; i<Count; i++)
			{
				if ( List[i]!=null && ((TimerTrigger)List[i]).Handle == handle )
				{
					((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Remove, handle);
					List.RemoveAt(i);
					return;
				}
			}
			// An unknown handle throws rather than being ignored.
			throw new IndexOutOfRangeException("TimerTrigger not found");
		}

		internal TimerTrigger FindTimer( int handle )
		{
			for (int i=0; i<Count; i++)
			{
				if ( ((TimerTrigger)List[i]).Handle == handle )
				{
					return (TimerTrigger)List[i];
				}
			}
			throw new IndexOutOfRangeException("TimerTrigger not found");
		}
		public TimerTrigger this[int handle]
		{
			get{ return FindTimer( handle ); }
		}

		public void Reset( int handle )
		{
			// Like the indexer, this throws IndexOutOfRangeException for an unknown handle.
			TimerTrigger timer = this.FindTimer( handle );
			timer.Enabled = true;
		}

		public void Enable( int handle )
		{
			TimerTrigger timer = this.FindTimer( handle );
			timer.Enabled = true;
		}

		public void Disable( int handle )
		{
			TimerTrigger timer = this.FindTimer( handle );
			timer.Enabled = false;
		}
		#region ICloneable Members

		public object Clone()
		{
			// MemberwiseClone copies fields only, so the clone shares the port, the resume event,
			// the timer thread and the inner list with this collection.
			TimerCollection newTimerCollection = (TimerCollection)this.MemberwiseClone();
			return newTimerCollection;
		}
		#endregion
	}
	#endregion


}
