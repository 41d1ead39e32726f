/*
 * Strips Telnet protocol bytes from data read from an IPort. Setting Port subscribes to the port's
 * read and write filter events, and while Active is true the read filter replaces each chunk's
 * FilteredData with the output of a byte-by-byte state machine. The parser state lives in fields,
 * so a command split across two reads is still recognised. WILL/WONT/DO/DONT commands are only
 * logged, subnegotiation blocks are dropped, and a NUL after CR is removed. The write filter
 * leaves outgoing data unchanged.
 */
using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// The TelnetManager deals will all the intricacies of handling Telnet protocol bytes
	/// that are sometimes sent with the data.
	/// </summary>
	public class TelnetManager
	{
		#region Private enums
		/// <summary>
		/// Parser state kept between calls to ProcessTelnetIn; it starts at Normal because that is
		/// the enum's zero value.
		/// </summary>
		private enum TelnetCommandState
		{
			Normal = 0,
			IAC = 1,
			IACCommand = 2,
			IACSubCommand = 3,
			HaveCR = 4
		}

		private enum TelnetCommands
		{
			SE = 0xf0, // 240
			NOP = 0xf1, // 241
			Data = 0xf2, // 242
			Break = 0xf3, // 243
			Interrupt = 0xf4, // 244
			AbortOutput = 0xf5, // 245
			AreYouThere = 0xf6, // 246
			EraseCharacter = 0xf7, // 247
			EraseLine = 0xf8, // 248
			GoAhead = 0xf9, // 249
			SB = 0xfa, // 250
			WILL = 0xfb, // 251
			WONT = 0xfc, // 252
			DO = 0xfd, // 253
			DONT = 0xfe, // 254
			IAC = 0xff // 255
		}

		private enum TelnetOptions
		{
			TransmitBinary = 0x00,
			Echo = 0x01,
			Reconnection = 0x02,
			SuppressGoAhead = 0x03,
			ApproxMessageSize = 0x04,
			Status = 0x05,
			TimingMark = 0x06,
			RCTE = 0x07,
			OutputLineWidth = 0x08,
			OutputPageSize = 0x09,
			NAOCRD = 0x0A,
			NAOHTS = 0x0B,
			NAOHTD = 0x0C,
			NAOFFD = 0x0D,
			NAOVTS = 0x0E,
			NAOVTD = 0x0F,
			NAOLFD = 0x10,
			ExtendedASCII = 0x11,
			LOGOUT = 0x12,
			BM = 0x13,
			DataEntryTerminal = 0x14,
			SUPDUP = 0x15,
			SUPDUPOUTPUT = 0x16,
			SENDLOCATION = 0x17,
			TERMINALTYPE = 0x18,
			ENDOFRECORD = 0x19,
			TUID = 0x1A,
			OUTMRK = 0x1B,
			TTYLOC = 0x1C,
			Telnet3270Regime = 0x1D,
			X_3PAD = 0x1E,
			NAWS = 0x1F,
			TerminalSpeed = 0x20,
			RemoteFlowControl = 0x21,
			Linemode = 0x22,
			XDisplayLocation = 0x23,
			EnvironmentOption = 0x24,
			AUTHENTICATION = 0x25,
			EncryptionOption = 0x26,
			NewEnvironmentOption = 0x27,
			TN3270E = 0x28,
			XAUTH = 0x29,
			CHARSET = 0x2A,
			RSP = 0x2B,
			ComPortControlOption = 0x2C,
			TelnetSuppressLocalEcho = 0x2D,
			TelnetStartTLS = 0x2E,
			KERMIT = 0x2F,
			SENDURL = 0x30,
			FORWARD_X = 0x31,
			TELOPTPRAGMALOGON = 0x8A,
			TELOPTSSPILOGON = 0x8B,
			TELOPTPRAGMAHEARTBEAT = 0x8C,
			EXOPL = 0xFF
		}

		#endregion

		#region Private Fields
		/// <summary>
		/// _TelnetCommand holds the command byte after IAC, but in IACSubCommand it also marks
		/// whether the previous byte was IAC (value IAC) or not (value SB).
		/// </summary>
		private TelnetCommandState telnetCommandState;
		private byte				_TelnetCommand;
		#endregion

		private IPort				_Port;
		private bool				_Active;

		#region Constructors
		/// <summary>
		/// The default constructor.
		/// </summary>
		public TelnetManager()
		{
		}

		/// <summary>
		/// Attaches to the port at once, but filtering stays off until Active is set to true.
		/// </summary>
		public TelnetManager(IPort port)
		{
			this.Port = port;
		}
		#endregion
		#region Public Properties
		/// <summary>
		/// Get/Set the Active state of TelnetManager.  When Active, TelnetManager will 
		/// start parsing all incoming data for Telnet commands and remove them.
		/// </summary>
		public bool Active
		{
			set
			{
				_Active = value;
			}
			get
			{
				return _Active;
			}
		}

		public IPort Port
		{
			get
			{
				return this._Port;
			}
			set
			{
				// Unhooking the old port first keeps both ports from feeding the same parser
				// state. Removal works with a new delegate because delegates for the same target
				// and method compare equal.
				if(this._Port != null)
					DeregisterEvents(this._Port);
				this._Port = value;
				if(this._Port != null)
					RegisterEvents(this._Port);
			}
		}
		#endregion

		#region Private Methods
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

		/// <summary>
		/// Unknown option bytes are still cast, so their enum names log as plain numbers. The only
		/// visible effect is the debug entry; no reply is sent to the peer.
		/// </summary>
		private void ProcessTelnetCommand(byte command, byte option)
		{
			TelnetCommands commandEnum = (TelnetCommands)command;
			TelnetOptions optionEnum = (TelnetOptions)option;

			if(_Port != null)
				_Port.Log.AddDebugEntry(DebugLogType.Modem, DebugLogSubType.Verbose, "Telnet Command: {0} {1}", commandEnum.ToString(), optionEnum.ToString());

			switch (commandEnum)
			{
				case TelnetCommands.WILL:
					switch (optionEnum)
					{
						case TelnetOptions.ENDOFRECORD:
							break;
					}
					break;

				case TelnetCommands.WONT:
					switch (optionEnum)
					{
						case TelnetOptions.ENDOFRECORD:
							break;
					}
					break;

				case TelnetCommands.DO:
					switch (optionEnum)
					{
						case TelnetOptions.ENDOFRECORD:
							break;
					}
					break;

				case TelnetCommands.DONT:
					switch (optionEnum)
					{
						case TelnetOptions.ENDOFRECORD:
							break;
					}
					break;
			}
		}

		private byte[] ProcessTelnetIn(byte[] bytes)
		{
			int count=0;
			// One spare byte is needed: if IAC ended the previous chunk and this chunk opens with
			// an unknown command byte, that one input byte yields two output bytes (0xFF plus the
			// byte).
			byte[] tempBuffer=new byte[bytes.Length + 1];

			for(int i=0; i < bytes.Length; i ++)
			{
				switch (telnetCommandState)
				{
					case TelnetCommandState.Normal:
						if(bytes[i] == (byte)TelnetCommands.IAC)
						{
							telnetCommandState = TelnetCommandState.IAC;
						}
						else if(bytes[i] == 0x0D)
						{
							// CR is kept; HaveCR then decides whether the next byte is the NUL of
							// a CR NUL pair.
							tempBuffer[count++] = 0x0D;
							telnetCommandState = TelnetCommandState.HaveCR;
						}
						else
						{
							tempBuffer[count++] = bytes[i];
						}
						break;
					case TelnetCommandState.IAC:
						// IAC IAC is the escape for a literal 0xFF data byte.
						if(bytes[i] == (byte)TelnetCommands.IAC)
						{
							// its not really an IAC, but received data.
							tempBuffer[count++] = (byte)TelnetCommands.IAC;
							telnetCommandState = TelnetCommandState.Normal;
						}
						else if(bytes[i] == (byte)TelnetCommands.WILL
							||  bytes[i] == (byte)TelnetCommands.WONT
							||  bytes[i] == (byte)TelnetCommands.DO
							||  bytes[i] == (byte)TelnetCommands.DONT)
						{
							telnetCommandState = TelnetCommandState.IACCommand;
							_TelnetCommand = bytes[i];
						}
						else if(bytes[i] == (byte)TelnetCommands.SB)
						{
							// After SB the subnegotiation bytes are consumed until IAC SE.
							telnetCommandState = TelnetCommandState.IACSubCommand;
							// Stored as SB so IACSubCommand starts with "previous byte was not
							// IAC".
							_TelnetCommand = bytes[i];
						}
						else
						{
							// Unknown command...pass it through as data.
							tempBuffer[count++] = 0xFF;
							tempBuffer[count++] = bytes[i];
							telnetCommandState = TelnetCommandState.Normal;
						}
						break;
					case TelnetCommandState.IACCommand:
						// The byte after WILL/WONT/DO/DONT is taken as the option, so each such
						// command uses exactly three bytes.
						ProcessTelnetCommand(_TelnetCommand, bytes[i]);
						telnetCommandState = TelnetCommandState.Normal;
						break;
					case TelnetCommandState.IACSubCommand:
						// Subnegotiation bytes are dropped; IAC SE ends it, IAC IAC stays inside.
						if(_TelnetCommand == (byte)TelnetCommands.IAC)
						{
							// Example: SB 24 1 IAC SE sets _TelnetCommand to IAC on the IAC and
							// leaves on the SE; IAC IAC inside the block clears the flag and stays
							// in the block.
							_TelnetCommand = (byte)TelnetCommands.SB;
							if(bytes[i] == (byte)TelnetCommands.SE)
								telnetCommandState = TelnetCommandState.Normal;
						}
						else if(bytes[i] == (byte)TelnetCommands.IAC)
						{
							_TelnetCommand = (byte)TelnetCommands.IAC;
						}
						break;
					case TelnetCommandState.HaveCR:
						// CR NUL becomes CR; CR followed by any other byte keeps that byte as
						// data, without checking it for IAC or CR.
						if(bytes[i] != 0x00)
							tempBuffer[count++] = bytes[i];
						telnetCommandState = TelnetCommandState.Normal;
						break;
					default:
						break;
				}
			}
			// Copies only the bytes written, so the result can be shorter than the input, or empty
			// if the chunk was all Telnet control bytes.
			byte[] newBuffer = new byte[count];
			Array.Copy(tempBuffer, 0, newBuffer, 0, count);
			return newBuffer;
		}
		#endregion

		#region Event Handlers
		private void port_ReadDataFilter(object sender, ReadDataFilterEventArgs e)
		{
			if(_Active == true)
			{
				e.FilteredData = ProcessTelnetIn(e.UnfilteredData);
			}
		}
		/// <summary>
		/// Outgoing data passes through untouched, so a 0xFF in written data is not doubled.
		/// </summary>
		private void port_WriteDataFilter(object sender, WriteDataFilterEventArgs e)
		{
		}
		#endregion
	}
}
