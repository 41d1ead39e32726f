/*
 * Strips Telnet protocol sequences from the bytes a port reads, so the application receives only
 * data. The Port setter hooks the port's read and write filter events, and the read filter
 * replaces e.FilteredData with ProcessTelnetIn's output only while Active is true. ProcessTelnetIn
 * is a byte-by-byte state machine whose state lives in fields, so a sequence split across two
 * reads resumes where the previous chunk stopped. WILL, WONT, DO and DONT with their option byte
 * are passed to ProcessTelnetCommand, and the write filter leaves outgoing data as it is.
 */
using System;

namespace DraraTix.TransPort
{
	public class TelnetManager
	{
		private IPort _Port;
		/// <summary>
		/// State kept between bytes and between calls. Normal copies data; IAC has just seen 255;
		/// IACCommand waits for an option byte; IACSubCommand skips subnegotiation; HaveCR has just
		/// copied a carriage return.
		/// </summary>
		private enum		TelnetCommandState
		{
			Normal,
			IAC,
			IACCommand,
			IACSubCommand,
			HaveCR
		}
		private		TelnetCommandState		telnetCommandState = TelnetCommandState.Normal;
		/// <summary>
		/// Command byte saved in the IAC state until its option byte arrives, which may come in the
		/// next chunk.
		/// </summary>
		private byte _TelnetCommand = 0;
		/// <summary>
		/// Inside subnegotiation this is true when the previous byte was IAC, so the next byte
		/// decides between the end (SE) and an escaped 255.
		/// </summary>
		private bool _SubIAC = false;
		private bool _Active = false;

		public TelnetManager()
		{
		}
		/// <summary>
		/// Registers the filter handlers at once; Active stays false, so reads pass unfiltered
		/// until it is set.
		/// </summary>
		public TelnetManager(IPort port)
		{
			Port = port;
		}

		public bool Active { get { return _Active; } set { _Active = value; } }
		public IPort Port
		{
			get
			{
				return _Port;
			}
			set
			{
				// Unhooking the old port first means reassigning the same port still leaves a
				// single subscription.
				if(_Port != null)
				{
					DeregisterEvents(_Port);
				}

				_Port = value;

				if (_Port != null )
				{
					RegisterEvents(_Port);
				}
			}
		}

		private void RegisterEvents(IPort port)
		{
			port.ReadDataFilter += new ReadDataFilterEventHandler(port_ReadDataFilter);
			port.WriteDataFilter += new WriteDataFilterEventHandler(port_WriteDataFilter);
		}

		private void DeregisterEvents(IPort port)
		{
			port.ReadDataFilter -= new ReadDataFilterEventHandler(port_ReadDataFilter);
			port.WriteDataFilter -= new WriteDataFilterEventHandler(port_WriteDataFilter);
		}

			//Telnet protocol stuff
		private enum TelnetCommands
		{		
			SE						= 240,		//End of subnegotiation parameters
			NOP						= 241,		//No operation
			Data						= 242,		//Data mark
			Break					= 243,		//Break
			Interrupt					= 244,		//Interrupt.
			AbortOutput				= 245,		//Abort Output
			AreYouThere				= 246,		//Are you there?
			EraseCharacter			= 247,		//Erase Character
			EraseLine					= 248,		//Erase Line
			GoAhead					= 249,		//Go ahead
			SB						= 250,		//Subnegotiation begin
			WILL						= 251,		//Will Perform
			WONT						= 252,		//Won't Perform
			DO						= 253,		//Do perform
			DONT						= 254,		//Do not
			IAC						= 255			//IAC.
		}
		private enum TelnetOptions
		{
			TransmitBinary			= 0,
			Echo						= 1,
			Reconnection				= 2,
			SuppressGoAhead			= 3,
			ApproxMessageSize			= 4,
			Status					= 5,
			TimingMark				= 6,
			RCTE						= 7,
			OutputLineWidth			= 8,
			OutputPageSize			= 9,
			NAOCRD					= 10,
			NAOHTS					= 11,
			NAOHTD					= 12,
			NAOFFD					= 13,
			NAOVTS					= 14,
			NAOVTD					= 15,
			NAOLFD					= 16,
			ExtendedASCII				= 17,
			LOGOUT					= 18,
			BM						= 19,
			DataEntryTerminal			= 20,
			SUPDUP					= 21,
			SUPDUPOUTPUT				= 22,
			SENDLOCATION				= 23,
			TERMINALTYPE				= 24,
			ENDOFRECORD				= 25,
			TUID						= 26,
			OUTMRK					= 27,
			TTYLOC					= 28,
			Telnet3270Regime			= 29,
			X_3PAD					= 30,
			NAWS						= 31,
			TerminalSpeed				= 32,
			RemoteFlowControl			= 33,
			Linemode					= 34,
			XDisplayLocation			= 35,
			EnvironmentOption			= 36,
			AUTHENTICATION			= 37,
			EncryptionOption			= 38,
			NewEnvironmentOption		= 39,
			TN3270E					= 40,
			XAUTH					= 41,
			CHARSET					= 42,
			RSP						= 43,
			ComPortControlOption		= 44,
			TelnetSuppressLocalEcho	= 45,
			TelnetStartTLS			= 46,
			KERMIT					= 47,
			SENDURL					= 48,
			FORWARD_X				= 49,
			TELOPTPRAGMALOGON		= 138,
			TELOPTSSPILOGON			= 139,
			TELOPTPRAGMAHEARTBEAT		= 140,
			EXOPL					= 255
		}
		/// <summary>
		/// Writes the pair to the debug log when a port is set. Option bytes outside the enum print
		/// as their number, because enum ToString falls back to the value.
		/// </summary>
		private void ProcessTelnetCommand(byte command, byte option)
		{
			TelnetCommands comm = (TelnetCommands) command;
			TelnetOptions opt = (TelnetOptions) option;
			if(_Port != null)
				_Port.Log.AddDebugEntry(DebugLogType.Telnet, DebugLogSubType.Receive, "Telnet Command: {0} {1}", comm.ToString(), opt.ToString());

			switch (comm)
			{
				case TelnetCommands.WILL:
				case TelnetCommands.WONT:
				case TelnetCommands.DO:
				case TelnetCommands.DONT:
					switch(opt)
					{
						case TelnetOptions.ENDOFRECORD:
							break;
					}
					break;
			}
		}
		/// <summary>
		/// For input 'A', 255, 251, 1, 'B', 13, 0 the output is 'A', 'B', 13: 255 enters the IAC
		/// state, 251 (WILL) is saved, 1 is handed over as the Echo option, and the NUL after the
		/// CR is dropped.
		/// </summary>
		private byte[] ProcessTelnetIn(byte[] bytes)
		{
			int		iByteCount = 0;
			//since we filter out telnet commands, the size could theoretically be smaller.
			//one extra byte for an IAC held over from the previous chunk.
			byte[]	tmpBytes = new byte[bytes.Length + 1];
			for(int i = 0; i < bytes.Length; i++)
			{
				switch (telnetCommandState)
				{
					case TelnetCommandState.Normal:
						if (bytes[i] == (byte)TelnetCommands.IAC)
							telnetCommandState = TelnetCommandState.IAC;
						else if(bytes[i] == 13)
						{
							//keep the CR, a NUL after it is dropped.
							tmpBytes[iByteCount++] = 13;
							telnetCommandState = TelnetCommandState.HaveCR;
						}
						else
							tmpBytes[iByteCount++] = bytes[i];
						break;
					case TelnetCommandState.IAC:
						// IAC IAC is an escaped data byte 255 and is kept once.
						if(bytes[i] == (byte)TelnetCommands.IAC)
						{
							tmpBytes[iByteCount++] = (byte)TelnetCommands.IAC;
							telnetCommandState = TelnetCommandState.Normal;
						}
						else if((bytes[i] == (byte)TelnetCommands.WILL) ||
							(bytes[i] == (byte)TelnetCommands.WONT) ||
							(bytes[i] == (byte)TelnetCommands.DO) ||
							(bytes[i] == (byte)TelnetCommands.DONT))
						{
							telnetCommandState = TelnetCommandState.IACCommand;
							_TelnetCommand = bytes[i];
						}
						else if(bytes[i] == (byte)TelnetCommands.SB)
						{
							//ignore this until IAC SE
							_SubIAC = false;
							telnetCommandState = TelnetCommandState.IACSubCommand;
						}
						else //Unimplemented..let the app deal with it
						{
							// Other two-byte commands, such as 255 244, pass through whole for the
							// application to handle.
							tmpBytes[iByteCount++] = (byte)TelnetCommands.IAC;
							tmpBytes[iByteCount++] = bytes[i];
							telnetCommandState = TelnetCommandState.Normal;
						}
						break;
					case TelnetCommandState.IACCommand:
						// The option byte is consumed here and never copied to the output.
						ProcessTelnetCommand(_TelnetCommand, bytes[i]);
						telnetCommandState = TelnetCommandState.Normal;
						break;
					case TelnetCommandState.IACSubCommand:
						//discard subnegotiation parameters up to IAC SE; IAC IAC is an escaped 255
						if(_SubIAC)
						{
							_SubIAC = false;
							if(bytes[i] == (byte)TelnetCommands.SE)
								telnetCommandState = TelnetCommandState.Normal;
						}
						else if(bytes[i] == (byte)TelnetCommands.IAC)
							_SubIAC = true;
						break;
					case TelnetCommandState.HaveCR:
						//ignore the NUL following the CR
						if(bytes[i] != 0)
							tmpBytes[iByteCount++] = bytes[i];
						// Any byte but NUL is kept, so CR LF yields both bytes.
						telnetCommandState = TelnetCommandState.Normal;
						break;
				}
				
			}
			//copy the tmpBytes array into the smaller returnBytes array.
			byte[] returnBytes = new byte[iByteCount];
			// Trims the buffer to the bytes actually written.
			Array.Copy(tmpBytes, 0, returnBytes, 0, iByteCount);
			return (returnBytes);
		}
		#region Port event handlers
		private void port_ReadDataFilter(object sender, ReadDataFilterEventArgs e)
		{
			// When inactive, FilteredData is not assigned and stays as the port set it.
			if (_Active)
			{
				e.FilteredData = ProcessTelnetIn(e.UnfilteredData);
			}
		}
		private void port_WriteDataFilter(object sender, WriteDataFilterEventArgs e)
		{
		}
		#endregion
	}
}
