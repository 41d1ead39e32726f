using System;
using System.IO;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Event arguments class for the CaptureStreamsError event.
	/// </summary>
	public class CaptureStreamErrorEventArgs : System.EventArgs
	{
		private Stream _CapturedStream = null;
		private Exception _Exception = null;

		/// <summary>
		/// CaptureStreamErrorEventArgs constructor.
		/// </summary>
		/// <param name="s">The stream involved in the exception.</param>
		/// <param name="e">The exception that was thrown.</param>
		public CaptureStreamErrorEventArgs(Stream s,Exception e)
		{
			_CapturedStream = s;
			_Exception = e;
		}

		/// <summary>
		/// The stream instance involved in the exception.
		/// </summary>
		public Stream CapturedStream
		{
			get{ return _CapturedStream; }
		}

		/// <summary>
		/// The exception thrown by the error event.
		/// </summary>
		public Exception Exception
		{
			get{ return _Exception; }
		}


	}
}
