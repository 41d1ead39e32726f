/*
 * Carries a received byte buffer and a separate byte count to event handlers; only code in this
 * assembly can create one.
 */
using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Summary description for DataAvailEventArgs.
	/// </summary>
	public class DataAvailEventArgs : System.EventArgs
	{
		private byte[] _data;
		private int _size;

		public byte[] Data()
		{
			return(_data);
		}

		public int Size
		{
			get
			{
				return(_size);
			}
		}

        /// <summary>
        /// The array reference is stored as given, and size is not checked against its length.
        /// </summary>
        internal DataAvailEventArgs(byte[] data, int size)
		{
			_data = data;
			_size = size;
		}
	}
}
