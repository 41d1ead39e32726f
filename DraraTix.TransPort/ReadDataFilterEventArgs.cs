using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Event arguments class for the ReadDataFilter event.
	/// </summary>
	public class ReadDataFilterEventArgs : System.EventArgs
	{
		private byte [] _UnfilteredData = null;
		private byte [] _FilteredData = null;

		/// <summary>
		/// ReadDataFilterEventArgs constructor.
		/// </summary>
		/// <param name="data">The raw data received with the event.</param>
		public ReadDataFilterEventArgs(byte [] data)
		{
			_UnfilteredData = data;
		}

		/// <summary>
		/// The data read from port.
		/// </summary>
		public byte[] UnfilteredData
		{
			get{ return _UnfilteredData; }
		}

		/// <summary>
		/// Read/Write property used to get or replace the data read from the port.
		/// </summary>
		public byte [] FilteredData
		{
			get{ return _FilteredData; }
			set{ _FilteredData = value; }
		}
		
	}
}
