/*
 * Decodes an integer line-error bitmask into one flag per condition, and holds modem status
 * snapshots for events. LineErrorEventArgs tests each bit once in its constructor, keeps the raw
 * value in Error, and ToString joins the set flags into a comma-separated list.
 * ModemStatusEventArgs only stores a current and a delta ModemStatus value.
 */
using System;
using System.IO.Ports;

namespace DraraTix.TransPort
{
	#pragma warning disable 1591
	public class LineErrorEventArgs : System.EventArgs
	{
		private int _error;
		private bool _break;
		private bool _overrun;
		private bool _parity;
		private bool _framing;
		private bool _rxOverflow;
		private bool _txFull;

		public int Error
		{
			get{ return _error; }
		}

		public bool Break
		{
			get{ return _break; }
		}

		public bool Overrun
		{
			get{ return _overrun; }
		}

		public bool Parity
		{
			get{ return _parity; }
		}

		public bool Framing
		{
			get{ return _framing; }
		}

		public bool RxOverflow
		{ 
			get{ return _rxOverflow;}
		}

		public bool TxFull
		{
			get{ return _txFull; }
		}

		
		internal LineErrorEventArgs(int lineError)
		{	
			_error = lineError;

			// Bit map: 0x1 RxOverflow, 0x2 Overrun, 0x4 Parity, 0x8 Framing, 0x10 Break, 0x100
			// TxFull; any other bits survive only in Error. For example, 0x12 sets Break and
			// Overrun.
			_break    = ((lineError & 0x10) != 0x0);
			_overrun  = ((_error & 0x2) != 0x0);
			_parity   = ((_error & 0x4) != 0x0);
			_framing  = ((_error & 0x8)  != 0x0);
			_rxOverflow = ((_error & 0x1) != 0x0);
			_txFull = ((_error & 0x100)  != 0x0);
		}

        public override string ToString()
        {
            string errorText = "";
            if (_break)
            {
                errorText += "Break,";
            }
            if (_framing)
            {
                errorText += "Framing,";
            }
            if (_overrun)
            {
                errorText += "Overrun,";
            }
            if (_parity)
            {
                errorText += "Parity,";
            }   
            if (_rxOverflow)
            {
                errorText += "RxOverflow,";
            }
            if (_txFull)
            {
                errorText += "TxFull,"; 
            }
            // Drops the trailing comma, and an empty string stays empty. Names follow the order of
            // these checks rather than bit order, so 0x12 gives "Break,Overrun".
            if (errorText.Length > 1)
            {
                errorText = errorText.Remove(errorText.Length - 1, 1);
            }
            return (errorText);
        }
	}

    public class ModemStatusEventArgs : System.EventArgs
    {
        private ModemStatus _currentModemStatus;
        private ModemStatus _deltaModemStatus;

		public ModemStatus CurrentModemStatus
		{
            get { return _currentModemStatus; }
		}

        public ModemStatus DeltaModemStatus
        {
            get { return _deltaModemStatus; }
        }

		
        /// <summary>
        /// Both values are stored as given; no relation between them is checked.
        /// </summary>
        internal ModemStatusEventArgs(ModemStatus currentMS, ModemStatus deltaMS)
		{	
            _currentModemStatus = currentMS;
            _deltaModemStatus = deltaMS;
		}
    }
}
 #pragma warning restore 1591
