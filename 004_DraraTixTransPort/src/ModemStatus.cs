/*
 * A snapshot of the modem lines: CTS, DSR, DCD and Ring are decoded from a status word using
 * ComPort masks, while DTR and RTS are supplied as separate flags.
 */
namespace DraraTix.TransPort
{
	public struct ModemStatus
	{
		private uint status;
		internal bool _Dtr;
		internal bool _Rts;

		internal ModemStatus(uint val, bool dtr, bool rts) 
		{ 
			status = val; 
			_Dtr = dtr;
			_Rts = rts;
		}
	
		private ModemStatus(int modemStatus)
		{
			status = (uint)modemStatus;
			_Dtr = false;
			_Rts = false;
		}

		public bool Cts {get {return ((status & ComPort.MS_CTS_ON) != 0);}}
		public bool Dsr {get {return ((status & ComPort.MS_DSR_ON) != 0);}}
		public bool Dcd { get {return ((status & ComPort.MS_RLSD_ON) != 0);}}
		public bool Ring {get {return ((status & ComPort.MS_RING_ON) != 0);}}
		public bool Dtr { get { return _Dtr; } }
		public bool Rts { get { return _Rts; } }

		/// <summary>
		/// Uppercase marks a line that is on and lowercase one that is off, for example
		/// "CTS,dsr,dcd,DTR,rts,ring".
		/// </summary>
		public override string ToString()
		{
			return string.Concat(
				Cts?"CTS":"cts", ",",
				Dsr?"DSR":"dsr", ",",
				Dcd?"DCD":"dcd", ",",
				Dtr?"DTR":"dtr", ",",
				Rts?"RTS":"rts", ",",
				Ring?"RING":"ring"
				);
		}

	}  // ModemStatus

}
