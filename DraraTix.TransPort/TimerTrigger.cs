/*
 * Describes one countdown: its Duration, whether it is Enabled, and the absolute Timeout deadline,
 * recomputed as now plus Duration each time it is enabled. Changes to Enabled and Duration are
 * reported, tagged with Handle, through two internal events.
 */
using System;

namespace DraraTix.TransPort
{
	public class TimerTrigger
	{
		internal delegate void TimerTriggerEnabledChangedHandler(int handle, bool enabled);
		internal delegate void TimerTriggerDurationChangedHandler(int handle, TimeSpan duration);

		internal DateTime _Timeout;
		internal bool _AutoReenable = false;
		internal bool _Enabled = false;
		internal TimeSpan _duration = TimeSpan.Zero;
		internal int _handle = -1;

		/// <summary>
		/// Enables through the property, so Timeout becomes construction time plus the duration; no
		/// handler can be attached yet, so no event is seen.
		/// </summary>
		public TimerTrigger(TimeSpan duration)
		{
			_duration = duration;
			Enabled = true;
			_AutoReenable = false;
		}
        public TimerTrigger(TimeSpan duration, bool enabled)
		{
			_duration = duration;
			Enabled = enabled;
			_AutoReenable = false;
		}
        public TimerTrigger(TimeSpan duration, bool enabled, bool autoReenable)
		{
			_duration = duration;
			Enabled = enabled;
			_AutoReenable = autoReenable;
		}

		internal event TimerTriggerEnabledChangedHandler TimerTriggerEnabledChanged;
		/// <summary>
		/// Passes the current handle and flag; does nothing when there are no subscribers.
		/// </summary>
		private void DoTimerTriggerEnabledChanged() { if(TimerTriggerEnabledChanged != null) TimerTriggerEnabledChanged(_handle, _Enabled); }
		internal event TimerTriggerDurationChangedHandler TimerTriggerDurationChanged;
		private void DoTimerTriggerDurationChanged() { if(TimerTriggerDurationChanged != null) TimerTriggerDurationChanged(_handle, _duration); }

		public bool AutoReenable { get { return _AutoReenable; } set { _AutoReenable = value; } }
		public DateTime Timeout { get { return _Timeout; } }
		public bool Enabled
		{
			get { return _Enabled; }
			set
			{
				// Re-enabling restarts the countdown from now, before the timer thread can see it
				// enabled. Disabling keeps the old Timeout value.
				if (value) _Timeout = DateTime.Now.Add(_duration);
				_Enabled = value;
				DoTimerTriggerEnabledChanged();
			}
		}
		public TimeSpan Duration
		{
			get { return _duration; }
			set
			{
				// Zero disables first, which raises the enabled event before the duration event.
				// An enabled trigger otherwise restarts: setting 5 s puts Timeout at now plus 5 s,
				// whatever time remained before.
				_duration = value;
				if(value == TimeSpan.Zero) Enabled = false;
				if (_Enabled) _Timeout = DateTime.Now.Add(_duration);
				DoTimerTriggerDurationChanged();
			}
		}
		/// <summary>
		/// Starts at -1; nothing in this class assigns it.
		/// </summary>
		public int Handle { get { return _handle; } }
	}
}
