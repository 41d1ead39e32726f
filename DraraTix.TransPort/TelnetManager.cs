/*
 * Filters data read from a port by removing Telnet command sequences and passing the rest on as
 * plain data. The Port setter moves the read and write filter handlers from the old port to the
 * new one, and Active decides whether the read filter rewrites anything. The parser state lives in
 * fields, so a sequence split across two reads resumes in the next call. Negotiation commands are
 * only logged and never answered, and outgoing data is left unchanged.
 */
using System;

namespace DraraTix.TransPort
{
    public class TelnetManager
    {
        private IPort _Port;
        /// <summary>
        /// Persists between ReadDataFilter calls so that a sequence cut at a chunk boundary
        /// continues correctly.
        /// </summary>
        private TelnetCommandState telnetCommandState = TelnetCommandState.Normal;
        /// <summary>
        /// Holds the WILL, WONT, DO or DONT verb while its option byte is awaited. Inside
        /// subnegotiation it is set to IAC to mark a pending IAC.
        /// </summary>
        private byte _TelnetCommand = 0;
        /// <summary>
        /// Handlers are registered as soon as a port is set, but data is filtered only after Active
        /// is set true.
        /// </summary>
        private bool _Active = false;

        public TelnetManager()
        {
        }

        public TelnetManager(IPort port)
        {
            Port = port;
        }

        public bool Active
        {
            get { return _Active; }
            set { _Active = value; }
        }

        public IPort Port
        {
            get { return _Port; }
            set
            {
                // The old port loses its handlers before the swap, so no port runs them twice.
                // Assigning the same port deregisters and then re-registers.
                if (_Port != null)
                {
                    DeregisterEvents(_Port);
                }
                _Port = value;
                if (_Port != null)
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

        private void ProcessTelnetCommand(byte command, byte option)
        {
            // The casts only give names for the log. An undefined code is printed as its number by
            // Enum.ToString.
            TelnetCommands telnetCommand = (TelnetCommands)command;
            TelnetOptions telnetOption = (TelnetOptions)option;
            if (_Port != null)
            {
                ((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Telnet, DebugLogSubType.Command,
                    "Telnet Command: {0} {1}",
                    new object[] { telnetCommand.ToString(), telnetOption.ToString() });
            }
        }

        private byte[] ProcessTelnetIn(byte[] bytes)
        {
            int length = 0;
            // One extra slot because an IAC held over from the previous chunk can emit two bytes
            // for one input byte. For example, a chunk ending in IAC followed by a chunk of [241]
            // outputs 255, 241.
            byte[] buffer = new byte[bytes.Length + 1];
            foreach (byte current in bytes)
            {
                switch (telnetCommandState)
                {
                    case TelnetCommandState.Normal:
                        if (current == (byte)TelnetCommands.IAC)
                        {
                            telnetCommandState = TelnetCommandState.IAC;
                        }
                        else if (current == 13)
                        {
                            buffer[length++] = 13;
                            telnetCommandState = TelnetCommandState.HaveCR;
                        }
                        else
                        {
                            buffer[length++] = current;
                        }
                        break;
                    case TelnetCommandState.IAC:
                        if (current == (byte)TelnetCommands.IAC)
                        {
                            // IAC IAC is an escaped data byte 255.
                            buffer[length++] = 255;
                            telnetCommandState = TelnetCommandState.Normal;
                        }
                        else if (current == (byte)TelnetCommands.WILL || current == (byte)TelnetCommands.WONT
                            || current == (byte)TelnetCommands.DO || current == (byte)TelnetCommands.DONT)
                        {
                            // The next byte is the option and completes the negotiation command.
                            telnetCommandState = TelnetCommandState.IACCommand;
                            _TelnetCommand = current;
                        }
                        else if (current == (byte)TelnetCommands.SB)
                        {
                            // Subnegotiation runs until IAC SE. Its parameters are not data.
                            telnetCommandState = TelnetCommandState.IACSubCommand;
                            _TelnetCommand = 0;
                        }
                        else
                        {
                            // Other commands such as NOP or GoAhead are passed through unchanged.
                            // For example, IAC NOP comes out as 255, 241.
                            buffer[length++] = (byte)TelnetCommands.IAC;
                            buffer[length++] = current;
                            telnetCommandState = TelnetCommandState.Normal;
                        }
                        break;
                    case TelnetCommandState.IACSubCommand:
                        // Parameters are dropped. IAC IAC is an escaped 255 and IAC SE ends it.
                        if (_TelnetCommand == (byte)TelnetCommands.IAC)
                        {
                            _TelnetCommand = 0;
                            if (current == (byte)TelnetCommands.SE)
                            {
                                telnetCommandState = TelnetCommandState.Normal;
                            }
                        }
                        else if (current == (byte)TelnetCommands.IAC)
                        {
                            _TelnetCommand = current;
                        }
                        break;
                    case TelnetCommandState.IACCommand:
                        // Logged only. Nothing is sent in reply.
                        ProcessTelnetCommand(_TelnetCommand, current);
                        telnetCommandState = TelnetCommandState.Normal;
                        break;
                    case TelnetCommandState.HaveCR:
                        // A NUL after CR is dropped, so CR NUL becomes a bare CR. Any other byte,
                        // including 13 or 255, is copied as data and the state returns to Normal.
                        if (current != 0)
                        {
                            buffer[length++] = current;
                        }
                        telnetCommandState = TelnetCommandState.Normal;
                        break;
                }
            }
            // Trims the working buffer to the bytes actually produced. All-command input yields an
            // empty array.
            byte[] result = new byte[length];
            Array.Copy(buffer, 0, result, 0, length);
            return result;
        }

        private void port_ReadDataFilter(object sender, ReadDataFilterEventArgs e)
        {
            // When inactive FilteredData is not touched, so the port's own handling of unfiltered
            // data applies.
            if (_Active)
            {
                e.FilteredData = ProcessTelnetIn(e.UnfilteredData);
            }
        }

        private void port_WriteDataFilter(object sender, WriteDataFilterEventArgs e)
        {
        }

        private enum TelnetCommandState
        {
            Normal = 0,
            IAC = 1,
            IACCommand = 2,
            IACSubCommand = 3,
            HaveCR = 4,
        }

        /// <summary>
        /// Telnet command byte values as they appear on the wire after IAC.
        /// </summary>
        private enum TelnetCommands
        {
            SE = 240,
            NOP = 241,
            Data = 242,
            Break = 243,
            Interrupt = 244,
            AbortOutput = 245,
            AreYouThere = 246,
            EraseCharacter = 247,
            EraseLine = 248,
            GoAhead = 249,
            SB = 250,
            WILL = 251,
            WONT = 252,
            DO = 253,
            DONT = 254,
            IAC = 255,
        }

        /// <summary>
        /// Telnet option codes, used only to name options in the debug log.
        /// </summary>
        private enum TelnetOptions
        {
            TransmitBinary = 0,
            Echo = 1,
            Reconnection = 2,
            SuppressGoAhead = 3,
            ApproxMessageSize = 4,
            Status = 5,
            TimingMark = 6,
            RCTE = 7,
            OutputLineWidth = 8,
            OutputPageSize = 9,
            NAOCRD = 10,
            NAOHTS = 11,
            NAOHTD = 12,
            NAOFFD = 13,
            NAOVTS = 14,
            NAOVTD = 15,
            NAOLFD = 16,
            ExtendedASCII = 17,
            LOGOUT = 18,
            BM = 19,
            DataEntryTerminal = 20,
            SUPDUP = 21,
            SUPDUPOUTPUT = 22,
            SENDLOCATION = 23,
            TERMINALTYPE = 24,
            ENDOFRECORD = 25,
            TUID = 26,
            OUTMRK = 27,
            TTYLOC = 28,
            Telnet3270Regime = 29,
            X_3PAD = 30,
            NAWS = 31,
            TerminalSpeed = 32,
            RemoteFlowControl = 33,
            Linemode = 34,
            XDisplayLocation = 35,
            EnvironmentOption = 36,
            AUTHENTICATION = 37,
            EncryptionOption = 38,
            NewEnvironmentOption = 39,
            TN3270E = 40,
            XAUTH = 41,
            CHARSET = 42,
            RSP = 43,
            ComPortControlOption = 44,
            TelnetSuppressLocalEcho = 45,
            TelnetStartTLS = 46,
            KERMIT = 47,
            SENDURL = 48,
            FORWARD_X = 49,
            TELOPTPRAGMALOGON = 138,
            TELOPTSSPILOGON = 139,
            TELOPTPRAGMAHEARTBEAT = 140,
            EXOPL = 255,
        }
    }
}
