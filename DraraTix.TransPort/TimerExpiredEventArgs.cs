/*
 * Wraps the TimerTrigger of an expired timer for event handlers.
 */
using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Summary description for TimerExpiredEventArgs.
	/// </summary>
	public class TimerExpiredEventArgs : System.EventArgs
	{
		private TimerTrigger _TimerTrigger;

		/// <summary>
		/// Handle is read from the stored trigger on each access rather than kept separately.
		/// </summary>
		public int Handle
		{
			get
			{
				return(_TimerTrigger.Handle);
			}
		}

		public TimerTrigger TimerTrigger
		{
			get
			{
				return(_TimerTrigger);
			}
		}

        /// <summary>
        /// The ref parameter is only read and is never reassigned here.
        /// </summary>
        internal TimerExpiredEventArgs(ref TimerTrigger timerTrigger)
		{
			_TimerTrigger = timerTrigger;
		}
	}
}
