/*
 * Reports a single open-or-closed flag to event handlers; the internal constructor sets it once.
 */
using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Summary description for PortOpenCloseEventArgs.
	/// </summary>
	public class PortOpenCloseEventArgs : System.EventArgs
	{
		private bool _open;

		public bool Open
		{
			get
			{
				return(_open);
			}
		}

        internal PortOpenCloseEventArgs(bool open)
		{
			_open = open;
		}
	}
}
