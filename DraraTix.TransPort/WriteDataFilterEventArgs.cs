using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Event arguments class for the WriteDataFilter event.
	/// </summary>
	public class WriteDataFilterEventArgs : System.EventArgs
	{
		private byte [] _UnfilteredData = null;
		private byte [] _FilteredData = null;

		/// <summary>
		/// WriteDataFilterEventArgs constructor.
		/// </summary>
		/// <param name="data">The raw data received with the event.</param>
		public WriteDataFilterEventArgs(byte [] data)
		{
			_UnfilteredData = data;
		}

		/// <summary>
		/// The data to be written to port.
		/// </summary>
		public byte[] UnfilteredData
		{
			get{ return _UnfilteredData; }
			set{ _UnfilteredData = value; }
		}

		/// <summary>
		/// Property used to get or set the data after it has been filtered by the event handler.
		/// </summary>
		public byte [] FilteredData
		{
			get{ return _FilteredData; }
			set{ _FilteredData = value; }
		}
	}

}
