using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Event arguments class for the WinsockError event.
	/// </summary>
	public class WinsockErrorEventArgs : System.EventArgs
	{
		private int _ErrorCode;

		/// <summary>
		/// The WinsockErrorEventArgs constructor.
		/// </summary>
		/// <param name="errorCode">The error code of the event.</param>
        internal WinsockErrorEventArgs(int errorCode)
		{
			_ErrorCode = errorCode;
		}

		/// <summary>
		/// Property to get the error code used to create this event argument.
		/// </summary>
		public int ErrorCode
		{
			get{return _ErrorCode;}
		}	
	}
}
