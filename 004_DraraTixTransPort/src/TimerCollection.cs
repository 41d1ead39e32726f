using System;
using System.Threading;
using System.Collections;

namespace DraraTix.TransPort
{
	/// <summary>
	/// TimerTrigger defines a timer.  Any number of timers can be registered with the
	/// port to invoke the port.TimerExpired event after a period of time has passed.
	/// </summary>
	public class TimerTrigger 
	{
		#region Fields
		internal bool			_AutoReenable;
		internal DateTime		_Timeout;
		internal bool			_Enabled;
		internal int			_handle				= -1;
		internal TimeSpan		_duration			= TimeSpan.Zero;
		#endregion
		#region Construction
		public TimerTrigger(TimeSpan duration) : this(duration, true, false)
		{
		}
		public TimerTrigger(TimeSpan duration, bool enabled) : this(duration, enabled, false)
		{
		}
		public TimerTrigger(TimeSpan duration, bool enabled, bool autoReenable)
		{
			_duration = duration;
			// Goes through the property so that enabling also stamps the expiry time; no listener
			// is attached yet, so nothing is notified.
			this.Enabled = enabled;
			_AutoReenable = autoReenable;
		}
		#endregion
		#region Events
		internal delegate void TimerTriggerEnabledChangedHandler(int handle, bool enabled);
		internal delegate void TimerTriggerDurationChangedHandler(int handle, TimeSpan duration);

		internal event TimerTriggerEnabledChangedHandler TimerTriggerEnabledChanged;
		internal event TimerTriggerDurationChangedHandler TimerTriggerDurationChanged;
		#endregion
		#region event notifiers
		void DoTimerTriggerEnabledChanged ()
		{
			if (TimerTriggerEnabledChanged != null)
			{
				TimerTriggerEnabledChanged (this._handle, this._Enabled);
			}
		}
		void DoTimerTriggerDurationChanged ()
		{
			if (TimerTriggerDurationChanged != null)
			{
				TimerTriggerDurationChanged (this._handle, this._duration);
			}
		}
		#endregion

		#region Public Properties
		public bool AutoReenable
		{
			set
			{
				_AutoReenable = value;
			}
			get
			{
				return _AutoReenable;
			}
		}

		public DateTime Timeout
		{
			get
			{
				return _Timeout;
			}
		}

		public bool Enabled
		{
			set
			{
				_Enabled = value;
				// Each enable restarts the countdown from now, which is why setting Enabled to
				// true on a running timer resets it.
				if(_Enabled == true)
					_Timeout = DateTime.Now.Add(this._duration);
				DoTimerTriggerEnabledChanged();
			}
			get
			{
				return _Enabled;
			}
		}

		public TimeSpan Duration
		{
			get
			{
				return this._duration;
			}
			set
			{
				this._duration = value;
				// A zero duration always disables the timer, which also raises the enabled-changed
				// notification before the duration one.
				if(value == TimeSpan.Zero) this.Enabled = false;
				if(this._Enabled == true)
					this._Timeout = DateTime.Now.Add(this._duration);
				DoTimerTriggerDurationChanged();
			}
		}

		public int Handle
		{
			get
			{
				return this._handle;
			}
		}
		#endregion
	}

	/// <summary>
	/// Strongly typed collection of <see cref="TimerTrigger"/> objects.
	/// Inherits from <see cref="System.Collections.CollectionBase"/>.
	/// </summary>
	public class TimerCollection : CollectionBase, ICloneable
	{
		#region Fields
		internal IPort				_Port;
		internal bool				_PortIsOpen;
		internal ResetEvent			_TimerResumeEvent;
		private Thread				_TimerThread;
		internal int				NextHandle = 1;
		#endregion
		#region Construction
		internal TimerCollection(IPort port)
		{
			_Port = port;

			_Port.PortOpenClose += new PortOpenCloseEventHandler(_port_PortOpenClose);
			_Port.PortClosing += new PortClosingEventHandler(_port_PortClosing);

			_TimerResumeEvent = new ResetEvent(false, false);
		}
		#endregion
		
		#region Set Port
		internal IPort Port
		{
			set
			{
				if (_Port != value)
				{
					this._Port.PortOpenClose -= 
						new PortOpenCloseEventHandler(_port_PortOpenClose);
					_Port = value;
					this._Port.PortOpenClose += 
						new PortOpenCloseEventHandler(_port_PortOpenClose);
				}
			}
		}
		#endregion

		#region Event Listeners
		private void timerTrigger_TimerTriggerEnabledChanged (int handle, bool enabled)
		{
			if (enabled == true)
				this._Port.Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Enable, handle);
			else
				this._Port.Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Disable, handle);

			// Wakes the timer thread so that it works out its sleep again from the changed set of
			// expiry times.
			this._TimerResumeEvent.Set();
		}

		private void timerTrigger_TimerTriggerDurationChanged (int handle, TimeSpan duration)
		{
			this._Port.Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Change, handle, duration.ToString());

			this._TimerResumeEvent.Set();
		}

		private void _port_PortOpenClose(object sender, PortOpenCloseEventArgs e)
		{
			_PortIsOpen = e.Open;

			if (_PortIsOpen == true)
			{
				StartTimerThread();
				foreach (TimerTrigger timerTrigger in this.List)
				{
					if(timerTrigger.Enabled == true)
					{
						//reset timeout time
						timerTrigger.Enabled = false;
						timerTrigger.Enabled = true;
					}
				}
			}
			else
			{
				this._TimerResumeEvent.Set();
			}
		}

		private void _port_PortClosing(object sender, EventArgs e)
		{
			// Cleared before the wake-up, so the timer thread sees the port as closed and leaves
			// its loop.
			_PortIsOpen = false;
			if (_TimerThread != null && _TimerResumeEvent!= null)
			{
				this._TimerResumeEvent.Set();
			}
		}
		#endregion

		#region StartTimerThread
		/// <summary>
		/// Starts the timer thread if it isn't already running.
		/// </summary>
		internal void StartTimerThread()
		{
			// The thread sets this field to null when it exits, so a later open starts a fresh
			// thread.
			if (_TimerThread == null)
			{
				this._Port.Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.ThreadStart, "TimerThread start", DLLImports.SafeGetCurrentThreadId());
				_TimerThread = new Thread(new ThreadStart(TimerThread));
				Platform.Threading.SetupThread(_TimerThread, "Timer thread");
				_TimerThread.Priority = ThreadPriority.Normal;
				_TimerThread.Start();
			}
			else
			{
				this._Port.Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Verbose, "StartTimerThread resuming thread");
				_TimerResumeEvent.Set();
			}
		}
		#endregion
		#region TimerThread
		internal void TimerThread()
		{
			TimeSpan next = TimeSpan.MaxValue;
			// -1 makes the first wait unbounded until a timer change or port event sets the resume
			// event.
			int delay = -1;

			while(this._PortIsOpen == true)
			{
				_TimerResumeEvent.WaitOne(delay);
				if (_PortIsOpen == false)
				{
					break;
				}
				
				next = TimeSpan.MaxValue;
				TimerTrigger[] timers;
				lock (this.List.SyncRoot)
				{
					timers = new TimerTrigger[this.List.Count];
					this.List.CopyTo(timers, 0);
				}
				for(int i=0; i < timers.Length; i ++)
				{
					//get timer at index
					TimerTrigger timerTrigger = timers[i];

					// if this time has expired then
					//  disable the timer
					//  fire the trigger
					//  quit if port became closed
					//
					// the timer trigger is passed along with the event so that
					//   port specific code can act on specific triggers.
					if ((timerTrigger.Enabled == true) && (timerTrigger._Timeout <= DateTime.Now))
					{
						this._Port.Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Expired, timerTrigger.Handle);

						// Disabled before the event is raised, so a handler that enables it again
						// is not undone afterwards.
						if(timerTrigger.AutoReenable == false)
						{
							timerTrigger.Enabled = false;
						}
						else
						{
							timerTrigger._Timeout = DateTime.Now.Add(timerTrigger._duration);
						}
						
						_Port.DoTimerExpired(new TimerExpiredEventArgs(ref timerTrigger));
						if (this._PortIsOpen == false)
						{
							// The event handler may close the port; the scan stops at once instead
							// of firing further timers.
							break;
						}
					}
					
					// The earliest expiry sets the next sleep; delay keeps its last value when
					// nothing is enabled. Example: an expiry 1.5 s away gives a delay of 1500 ms.
					if ((timerTrigger.Enabled == true) & (timerTrigger._Timeout.Subtract(DateTime.Now) < next))
					{
						next = timerTrigger._Timeout.Subtract(DateTime.Now);
						if (next < TimeSpan.Zero) next = TimeSpan.Zero;
						delay = (int)(next.Ticks / TimeSpan.TicksPerMillisecond);
					}
				}
			}

			_TimerThread = null;
 
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// TimerExists checks to see if there is a timer for the provided handle
		/// Remarks: For example, uses see port.TimeoutTrigger
		/// </summary>
		/// <param name="handle">The handle of the timer to use for searching.</param>
		/// <returns>True if timer exists</returns>
		public bool TimerExists(int handle)
		{
			for(int i = 0; i < this.Count; i++)
			{
				if(((TimerTrigger)this.List[i]).Handle == handle)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Add will add the a timer to the collection.  This is useful for detecting timeouts
		/// or creating a waiting loop.
		/// </summary>
		/// <param name="timerTrigger">A timer trigger used to create the item.</param>
		/// <returns>The handle (id) of the timer.  Save this value to reference the timer in the future.</returns>
		public int Add(TimerTrigger timerTrigger)
		{
			// Handles start at 1 and only ever grow, so a removed timer's handle is never handed
			// out again.
			timerTrigger._handle = this.NextHandle;
			this.NextHandle ++;
			
			TimeSpan tmpTimeSpan = timerTrigger.Duration;
			if (tmpTimeSpan.Ticks <= 0)
			{
				// The field is set directly to skip notification; the listener is not attached yet
				// and the thread should not be woken for a timer that cannot run.
				timerTrigger._Enabled = false;
			}

			lock (this.List.SyncRoot) this.List.Add(timerTrigger);
			timerTrigger.TimerTriggerEnabledChanged += new TimerTrigger.TimerTriggerEnabledChangedHandler(timerTrigger_TimerTriggerEnabledChanged);
			timerTrigger.TimerTriggerDurationChanged += new TimerTrigger.TimerTriggerDurationChangedHandler(timerTrigger_TimerTriggerDurationChanged);
			if (timerTrigger.Enabled == true)
			{
				StartTimerThread();
			}
			this._Port.Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Add, timerTrigger.Handle, Misc.StringToBytes(timerTrigger.Duration.Duration().ToString()));
			return timerTrigger.Handle;
		}
		/// <summary>
		/// Add is a shortcut that will add a default timer.
		/// </summary>
		/// <param name="duration">The duration to use for this timer.</param>
		/// <returns>The handle (id) of the timer.  Save this value to reference the timer in the future.</returns>
		public int Add(TimeSpan duration)
		{
			return Add(new TimerTrigger(duration));
		}
		/// <summary>
		/// Add is a shortcut that will add a default timer with an enabled option.
		/// </summary>
		/// <param name="duration">The duration to use with this timer.</param>
		/// <param name="enabled">If true, the timer will immediately start counting down to expiration.</param>
		/// <returns>The handle (id) of the timer.  Save this value to reference the timer in the future.</returns>
		public int Add(TimeSpan duration, bool enabled)
		{
			return Add(new TimerTrigger(duration, enabled));
		}
		/// <summary>
		/// Add is a shortcut that will add a default timer with an enabled and auto reenable option.
		/// </summary>
		/// <param name="duration">The duration to use with this timer.</param>
		/// <param name="enabled">If true, the timer will immediately start counting down to expiration.</param>
		/// <param name="autoReenable">True if this timer will auto reset after expiring.</param>
		/// <returns>The handle (id) of the timer.  Save this value to reference the timer in the future.</returns>
		public int Add(TimeSpan duration, bool enabled, bool autoReenable)
		{
			return Add(new TimerTrigger(duration, enabled, autoReenable));
		}

		/// <summary>
		/// Remove removes the timer from the timer collection
		/// </summary>
		/// <param name="handle">The timer handle of the timer to remove.</param>
		public void Remove(int handle)
		{
			lock (this.List.SyncRoot)
			{
			for(int i = 0; i < Count; i++)
			{
				if ((List[i] != null) && (((TimerTrigger)this.List[i]).Handle == handle))
				{
					this._Port.Log.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Remove, handle);
						List.RemoveAt(i);
					return;
				}
			}
			}
			// Removing an unknown handle throws rather than being ignored.
			throw (new IndexOutOfRangeException("TimerTrigger not found"));
		}
		#endregion

		#region Internal methods
		internal TimerTrigger FindTimer(int handle)
		{
			for(int i = 0; i < Count; i++)
			{
				if(((TimerTrigger)this.List[i]).Handle == handle)
					return (TimerTrigger)this.List[i];
			}
			throw (new IndexOutOfRangeException("TimerTrigger not found"));
		}
		#endregion

		#region Public properties
		/// <summary>
		/// Use the indexer to access the timer directly.  The indexer uses the timer handle as the
		/// index.
		/// </summary>
		/// <param name="handle">This handle is the same handle used in TimerExists and Remove.</param>
		/// <returns>The timer</returns>
		public TimerTrigger this[int handle]
		{
			get
			{
				return FindTimer(handle);
			}
		}

		/// <summary>
		/// Reset resets the counter on a timer trigger.  It effectively restarts the timer.  If
		/// the timer wasn't enabled, the timer will be enabled.  Ie, it will start.
		/// </summary>
		/// <param name="handle">The handle of the timer to reset.</param>
		public void Reset(int handle)
		{
			FindTimer(handle).Enabled = true;
		}		

		/// <summary>
		/// Enable enables the timer and starts counting down from its full duration.
		/// </summary>
		/// <param name="handle">The handle of the timer to enable.</param>
		public void Enable(int handle)
		{
			FindTimer(handle).Enabled = true;
		}		
		
		/// <summary>
		/// Disables the timer.  When a timer is disabled, the count down is stopped.  The
		/// countdown starts over when Reset is called or the Enabled property is
		/// set to true.
		/// </summary>
		/// <param name="handle">The handle of the timer to disable.</param>
		public void Disable(int handle)
		{
			FindTimer(handle).Enabled = false;
		}		
		#endregion
		#region ICloneable Members
		public object Clone()
		{
			// A shallow copy: the clone shares the list, port, resume event and timer thread with
			// the original.
			TimerCollection newTimers = (TimerCollection)this.MemberwiseClone();
			return newTimers;
		}
		#endregion
	}
}
