/*
 * Describes a timer that holds a duration, an enabled flag and a deadline computed as the current
 * time plus the duration whenever it is enabled. Changes to Enabled or Duration raise internal
 * events that carry the handle and the new value, so the holder of the handle can follow them. The
 * handle starts at -1 and can only be assigned from inside the assembly. AutoReenable is stored
 * and exposed but not used by this class.
 */
using System;

namespace DraraTix.TransPort
{
    public class TimerTrigger
    {
        /// <summary>
        /// Recomputed only when enabling, so it keeps the last deadline after Enabled turns false.
        /// </summary>
        internal DateTime _Timeout;
        internal bool _AutoReenable = false;
        internal bool _Enabled = false;
        internal TimeSpan _duration = TimeSpan.Zero;
        internal int _handle = -1;

        public TimerTrigger(TimeSpan duration)
        {
            _duration = duration;
            // Going through the Enabled property computes the first deadline. No handler can be
            // subscribed yet, so the event call does nothing here.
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

        private void DoTimerTriggerEnabledChanged()
        {
            if (TimerTriggerEnabledChanged != null)
            {
                TimerTriggerEnabledChanged(_handle, _Enabled);
            }
        }

        internal event TimerTriggerDurationChangedHandler TimerTriggerDurationChanged;

        private void DoTimerTriggerDurationChanged()
        {
            if (TimerTriggerDurationChanged != null)
            {
                TimerTriggerDurationChanged(_handle, _duration);
            }
        }

        public bool AutoReenable
        {
            get { return _AutoReenable; }
            set { _AutoReenable = value; }
        }

        public DateTime Timeout
        {
            get { return _Timeout; }
        }

        public bool Enabled
        {
            get { return _Enabled; }
            set
            {
                // Setting true again restarts the deadline. For example, a 5-second duration set
                // at 12:00:00 gives a Timeout of 12:00:05. The event fires even when the value did
                // not change.
                _Enabled = value;
                if (_Enabled)
                {
                    _Timeout = DateTime.Now.Add(_duration);
                }
                DoTimerTriggerEnabledChanged();
            }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
            set
            {
                _duration = value;
                // A zero duration disables the trigger, which raises the enabled event before the
                // duration event. A nonzero value while enabled restarts the deadline from the
                // current time.
                if (value == TimeSpan.Zero)
                {
                    Enabled = false;
                }
                if (_Enabled)
                {
                    _Timeout = DateTime.Now.Add(_duration);
                }
                DoTimerTriggerDurationChanged();
            }
        }

        public int Handle
        {
            get { return _handle; }
        }

        internal delegate void TimerTriggerDurationChangedHandler(int handle, TimeSpan duration);
        internal delegate void TimerTriggerEnabledChangedHandler(int handle, bool enabled);
    }
}
