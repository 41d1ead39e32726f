using System;
using System.Text.RegularExpressions;

namespace DraraTix.TransPort
{
	/// <summary>Contains event data for the events <see cref="ISerialPort.DataAvailable"/> and <see cref="IWinsockPort.NetworkDataAvailable"/>.</summary>
	/// <remarks>An instance of this class is sent to a listener when when an <see cref="ISerialPort.DataAvailable"/>, <see cref="IWinsockPort.NetworkDataAvailable"/> event occurs.</remarks>
	public class DataAvailEventArgs : EventArgs
	{
		private byte[] _data;
		private int _size;
		/// <summary>Gets an array of bytes that is read by TransPort in response to either a <see cref="ISerialPort.DataAvailable"/> or a <see cref="IWinsockPort.NetworkDataAvailable"/> event.</summary>
		/// <returns>Returns an array with length 0 or greater. When the method returns, the array contains the data read from the port.</returns>
		public byte[] Data()
		{
			return _data;
		}

		/// <summary>Gets the size of the byte array passed back to TransPort when the <see cref="ISerialPort.DataAvailable"/> event occurs.</summary>
		/// <value>An Integer greater than or equal to 0.</value>
		public int Size
		{
			get
			{
				return _size; 
			}
		}

		/// <summary>
		/// The array is stored without copying, and size is not checked against its length.
		/// </summary>
		internal DataAvailEventArgs(byte[] data, int size)
		{
			_data = data;
			_size = size;
		}
	}

	/// <summary>Contains event data for the events <see cref="ISerialPort.OpenCloseEvent"/> and <see cref="IWinsockPort.OpenCloseEvent"/>.</summary>
	/// <remarks>An instance of this class is sent to a listener when when an <see cref="ISerialPort.OpenCloseEvent"/> or <see cref="IWinsockPort.OpenCloseEvent"/> event occurs.</remarks>
	public class PortOpenCloseEventArgs : EventArgs
	{
		private bool _open;

		/// <summary>Gets a value indicating that a <see cref="ISerialPort.Open"/> or <see cref="ISerialPort.Close"/> method was last executed on the port.</summary>
		/// <returns>Returns True in response to a <see cref="ISerialPort.Open"/> method, and False in response to a <see cref="ISerialPort.Close"/> method.</returns>
		public bool Open
		{
			get
			{
				return _open; 
			}
		}

		internal PortOpenCloseEventArgs(bool open)
		{
			_open = open;
		}
	}

	/// <summary>Contains event data for the <see cref="ISerialPort.DataMatch"/> event.</summary>
	/// <remarks>An instance of this class is sent to a listener when this event occurs.</remarks>
	public class DataMatchEventArgs : EventArgs
	{
		private DataMatchPacket.Packet _Packet;
		private int _Handle;
		private Match _Match;

		/// <summary>Gets a reference to the <see cref="DataMatchPacket.Packet"/> stucture of the DataMatch trigger that was matched.</summary>
		/// <returns>Returns a reference to a <see cref="DataMatchPacket.Packet"/> structure that represents the DataMatch trigger that was matched, causing the <see cref="ISerialPort.DataMatch"/> event to occur.</returns>
		/// <remarks>
		/// <para>The <see cref="Packet"/> property returns the handle of the <see cref="DataMatchPacket.Packet"/> structure that represents the data matching trigger that was matched, causing the <see cref="ISerialPort.DataMatch"/> event to occur.</para>
		///	<para>The structure that is returned contains the data that was matched by TransPort. If <see cref="ISerialPort.KeepDataMatch"/> is set to <b>True</b> then the data in the triggers structure is returned.</para>
		/// </remarks>
		public DataMatchPacket.Packet Packet
		{
			get
			{
				return _Packet; 
			}
		}

		/// <summary>Gets the handle of the <see cref="DataMatchPacket.Packet"/> structure that represents the data matching trigger that was matched, causing the <see cref="ISerialPort.DataMatch"/> event to occur.</summary>
		/// <returns>Returns a Int that identifies a specific data matching trigger.</returns>
		/// <remarks>
		/// <para>The <see cref="Handle"/> property returns the handle of the <see cref="DataMatchPacket.Packet"/> structure that represents the data matching trigger that was matched, causing the <see cref="ISerialPort.DataMatch"/> event to occur.</para>
		///	<para>See <see cref="DataMatchPacket.Packet"/> for a complete list of the elements contained in the data matching structure.</para>
		/// </remarks>
		public int Handle
		{
			get
			{
				return _Handle; 
			}
		}

		/// <summary>Gets the regex match of the packet that triggered this event.</summary>
		/// <value>The regex match that triggered this event.</value>
		public Match Match
		{
			get
			{ 
				return _Match; 
			}
		}

		internal DataMatchEventArgs(ref DataMatchPacket.Packet packet, int
			handle, Match match)
		{
			// The packet is passed by reference, but storing it in a field copies it if it is a
			// struct.
			_Packet = packet;
			_Handle = handle;
			_Match = match;
		}
	}


	/// <summary>Contains event data for the <see cref="ISerialPort.TimerExpired"/> event.</summary>
	/// <remarks>An instance of this class is sent to a listener when this event occurs.</remarks>
	public class TimerExpiredEventArgs : EventArgs
	{
		private TimerTrigger _TimerTrigger;

		/// <summary>Gets the handle of the <see cref="TimerTrigger"/> that expired.</summary>
		/// <returns>An Int with the handle of the <see cref="TimerTrigger"/> that expired. Handles assigned to triggers are zero or greater.</returns>
		public int Handle
		{
			get
			{
				// Reads through the stored trigger each time, so the handle always agrees with the
				// TimerTrigger property.
				return _TimerTrigger.Handle; 
			}
		}

		/// <summary>Gets a reference to the <see cref="DraraTix.TransPort.TimerTrigger"/> that expired.</summary>
		/// <value>Returns a reference to the TimerTrigger that expired.</value>
		/// <remarks>The <see cref="TimerTrigger"/> property returns a reference to the TimerTrigger that expired.  The data structure can be used to determine the <see cref="DraraTix.TransPort.TimerTrigger.ResolutionType"/>, <see cref="DraraTix.TransPort.TimerTrigger.RelativeTimeType"/>, and/or <see cref="DraraTix.TransPort.TimerTrigger.TimeInterval"/> of the data structure.</remarks>
		public TimerTrigger TimerTrigger
		{
			get
			{ 
				return _TimerTrigger; 
			}
		}

		internal TimerExpiredEventArgs(ref TimerTrigger timerTrigger)
		{
			_TimerTrigger = timerTrigger;
		}
	}

	/// <summary>Contains event data for the <see cref="IPort.ErrorEvent"/> event.</summary>
	/// <remarks>An instance of this class is sent to a listener when this event occurs.</remarks>  
	public class CaptureStreamErrorEventArgs : EventArgs
	{
		private System.IO.Stream _CapturedStream = null;
		private Exception _Exception = null;

		/// <summary>Constructs an instance of this class.</summary>
		/// <param name="s">The stream that caused the error.</param>
		/// <param name="e">The exception that was thrown on the stream.</param>
		public CaptureStreamErrorEventArgs(System.IO.Stream s, Exception e)
		{
			_CapturedStream = s;
			_Exception = e;
		}

		/// <summary>Gets the stream that caused the error during the dump.</summary>
		/// <value>The stream on which the error occurred.</value>
		/// <remarks></remarks>
		public System.IO.Stream CapturedStream
		{
			get { return _CapturedStream; }
		}

		/// <summary>Gets the exception that occurred on the stream.</summary>
		/// <value>The error that was thrown on the stream during the capture.</value>
		/// <remarks></remarks>
		public Exception Exception
		{
			get { return _Exception; }
		}
	}

	/// <summary>Contains event data for the <see cref="ISerialPort.ReadDataFilter"/> event.</summary>
	/// <remarks>An instance of this class is sent to a listener when this event occurs.</remarks>
	public class ReadDataFilterEventArgs : EventArgs
	{
		private byte[] _UnfilteredData = null;
		private byte[] _FilteredData = null;

		/// <summary>Constructs an instance of this class.</summary>
		/// <param name="data">Buffer to be filtered.</param>
		public ReadDataFilterEventArgs(byte[] data)
		{
			// The filtered result stays null until a handler sets it.
			_UnfilteredData = data;
		}

		/// <summary>Gets a reference to the buffer that is to be filtered.</summary>
		public byte[] UnfilteredData
		{
			get { return _UnfilteredData; }
		}

		/// <summary>Gets or sets the filtered data.</summary>
		public byte[] FilteredData
		{
			get { return _FilteredData; }
			set { _FilteredData = value; }
		}
	}

	/// <summary>Provides data for the <see cref="ISerialPort.WriteDataFilter"/> event.</summary>
	/// <remarks>An instance of this class is sent to a listener when this event occurs.</remarks>
	public class WriteDataFilterEventArgs : EventArgs
	{
		private byte[] _UnfilteredData = null;
		private byte[] _FilteredData = null;


		/// <summary>Constructs an instance of this class.</summary>
		/// <param name="data">Buffer to be filtered.</param>
		public WriteDataFilterEventArgs(byte[] data)
		{
			// Here the unfiltered buffer is settable while the filtered result is read-only, the
			// reverse of the read filter.
			_UnfilteredData = data;
		}

		/// <summary>Gets or sets the buffer that is to be filtered.</summary>
		/// <value>The unfiltered data.</value>
		public byte[] UnfilteredData
		{
			get { return _UnfilteredData; }
			set { _UnfilteredData = value; }
		}

		/// <summary>Gets the filtered data.</summary>
		public byte[] FilteredData
		{
			get { return _FilteredData; }
		}
	}

	/// <summary>Provides data for the <see cref="ISerialPort.LineError"/> event.</summary>
	/// <remarks>An instance of this class is sent to a listener when this event occurs.</remarks>
	public class LineErrorEventArgs : EventArgs
	{
		private int _error;
		private bool _break;
		private bool _overrun;
		private bool _parity;
		private bool _framing;
		private bool _rxOverflow;
		private bool _txFull;

		/// <summary>Gets a value that identifies the communications error that triggered this event.</summary>
		/// <value>A bitwise value. If 0, then no errors have occurred.</value>
		/// <remarks>
		///	<para>A bitwise Long that identifies the communications error that triggered this event. Possible values for this bitwise variable are defined by the <see cref="CommStatus"/> structure:
		/// CE_DNS, CE_FRAME, CE_IOE, CE_OOP, CE_OVERRUN, CE_PTO, CE_RXOVER, CE_RXPARITY, and CE_TXFULL.</para>
		/// </remarks>
		public int Error
		{
			get
			{
				return _error; 
			}
		}

		/// <summary>Gets a value indicating whether a break has occurred on the port.</summary>
		/// <value>If True, a break has occurred on the port; otherwise, a break has not occurred on the port.</value>
		public bool Break
		{
			get
			{
				return _break; 
			}
		}

		/// <summary>Gets a value indicating whether an overrun has occurred on the port.</summary>
		/// <value>If True, an overrun has occurred on the port; otherwise, an overrun has not occurred on the port.</value>
		public bool Overrun
		{
			get
			{
				return _overrun; 
			}
		}

		/// <summary>Gets a value indicating whether a parity error has occurred on the port.</summary>
		/// <value>If True, a parity error has occurred on the port; otherwise, a parity error has not occurred on the port.</value>
		public bool Parity
		{
			get
			{ 
				return _parity; 
			}
		}

		/// <summary>Gets a value indicating whether a framing error has occurred on the port.</summary>
		/// <value>If True, a framing error has occurred on the port; otherwise, a framing error has not occurred on the port.</value>
		public bool Framing
		{
			get
			{ 
				return _framing; 
			}
		}

		/// <summary>Gets a value indicating whether the receive buffer has been overflowed.</summary>
		/// <value>If True, the receive buffer has been overflowed; otherwise, the receive buffer has not been overflowed.</value>
		public bool RxOverflow
		{
			get
			{ 
				return _rxOverflow; 
			}
		}

		/// <summary>Gets a value indicating whether the transmit buffer is full.</summary>
		/// <value>If True, the transmit buffer is full; otherwise, the transmit buffer is not full.</value>
		public bool TxFull
		{
			get
			{ 
				return _txFull; 
			}
		}

		internal LineErrorEventArgs(int lineError)
		{
			_error = lineError;
			// Each flag is set on its own bit, so several can be true at once. CE_BREAK has a
			// property here even though the Error remarks do not list it.
			_break = ((_error & Constants.CE_BREAK) != 0);
			_overrun = ((_error & Constants.CE_OVERRUN) != 0);
			_parity = ((_error & Constants.CE_RXPARITY) != 0);
			_framing = ((_error & Constants.CE_FRAME) != 0);
			_rxOverflow = ((_error & Constants.CE_RXOVER) != 0);
			_txFull = ((_error & Constants.CE_TXFULL) != 0);
		}

		/// <summary>Creates a text description of the contents of this instance.</summary>
		public override string ToString()
		{
			string text = "";

			if (_break)
				text += "Break,";

			if (_framing)
				text += "Framing,";

			if (_overrun)
				text += "Overrun,";

			if (_parity)
				text += "Parity,";

			if (_rxOverflow)
				text += "RxOverflow,";

			if (_txFull)
				text += "TxFull,";

			// Removes the trailing comma, so break plus parity gives "Break,Parity". With no flags
			// set the result is empty.
			if (text.Length > 1)
				text = text.Remove(text.Length - 1, 1);

			return text;
		}
	}

	/// <summary>Provides data for the <see cref="ISerialPort.ModemStatus"/> event.</summary>
	/// <remarks>An instance of this class is sent to a listener when this event occurs.</remarks>
	public class ModemStatusEventArgs : EventArgs
	{
		private ModemStatus _currentModemStatus;
		private ModemStatus _deltaModemStatus;

		/// <summary>Gets a structure that contains the current modem control-register values.</summary>
		public ModemStatus CurrentModemStatus
		{
			get
			{
				return _currentModemStatus; 
			}
		}

		/// <summary>Gets a structure that specifies which modem control-register values are changing.</summary>
		public ModemStatus DeltaModemStatus
		{
			get
			{ 
				return _deltaModemStatus; 
			}
		}

		internal ModemStatusEventArgs(ModemStatus currentMS, ModemStatus deltaMS)
		{
			// Keeps current and delta states apart so a handler can tell levels from changes.
			_currentModemStatus = currentMS;
			_deltaModemStatus = deltaMS;
		}
	}

	/// <summary>Contains event data for the <see cref="IWinsockPort.WinsockError"/> event.</summary>
	/// <remarks>An instance of this class is sent to a listener when this event occurs.</remarks>
	public class WinsockErrorEventArgs : EventArgs
	{
		private int _ErrorCode;

		/// <summary>Gets the Winsock socket error code.</summary>
		/// <value>An integer that contains the Winsock socket error code.</value>
		/// <remarks>For information about building a <see cref="WinsockPort.WinsockError"/> event handler, see the sample programs.</remarks>
		public int ErrorCode
		{
			get { return _ErrorCode; }
		}

		internal WinsockErrorEventArgs(int errorCode)
		{
			// Stores the socket error code unchanged.
			_ErrorCode = errorCode;
		}
	}
}
