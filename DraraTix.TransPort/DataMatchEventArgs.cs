/*
 * Carries a matched packet, an integer handle and a regular-expression match to event handlers;
 * all three are set once by the internal constructor.
 */
using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Summary description for DataMatchEventArgs.
	/// </summary>
	public class DataMatchEventArgs : System.EventArgs
	{
		private DataMatchPacket.Packet _Packet;
		private int _Handle;
		private System.Text.RegularExpressions.Match _Match;

		public DataMatchPacket.Packet Packet
		{
			get{return _Packet;}
		}

		public int Handle
		{
			get{return _Handle;}
		}

		public System.Text.RegularExpressions.Match Match
		{
			get{return _Match;}
		}

		/// <summary>
		/// The packet is passed by ref but only read here; the constructor never assigns back to
		/// the caller's variable.
		/// </summary>
		internal DataMatchEventArgs(ref DataMatchPacket.Packet packet, int handle, System.Text.RegularExpressions.Match match)
		{
			_Packet = packet;
			_Handle = handle;
			_Match = match;
		}
	}
}
