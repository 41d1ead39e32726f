/*
 * Runs XModem file transfers over an IPort in both directions, in checksum, CRC, 1K and streaming
 * 'G' variants. Transmit or Receive flags the transfer and starts a worker thread, which
 * subscribes to the port's data, open/close and timer events. The worker then opens the source or
 * destination stream through events and spins until the shared receive or transmit state returns
 * to None. The protocol itself runs in PortDataAvail, which feeds each incoming byte to the state
 * machine for the current direction; that machine frames, checks, acknowledges or resends blocks
 * through the nested XModemDataBlock. Two port timers drive handshake retries and reply timeouts,
 * errors are counted against MaxErrors, and the worker's finally block calls FinishTransfer to
 * detach the handlers and raise Complete.
 */
using System;
using System.IO;
using System.Threading;
using System.IO.Ports;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using DraraTix.TransPort;
namespace DraraTix.TransPort
{
    /// <summary>
    /// Both directions share one set of fields, so an instance runs one transfer at a time;
    /// _InProgress and the two state fields decide whether a new Transmit or Receive is accepted.
    /// </summary>
    internal class XModem : IFileTransferProtocol, IDisposable
    {
        /// <summary>
        /// Payload sizes of the two block types: SOH blocks carry 128 bytes and STX blocks 1024.
        /// </summary>
        public const uint BLOCKSIZE_128 = 128;
        public const uint BLOCKSIZE_1024 = 1024;
        /// <summary>
        /// Frame bytes around a checksum block: header byte, block number, its complement and one
        /// checksum byte, so an SOH block is 132 bytes on the wire.
        /// </summary>
        public const uint OVERHEAD_XMODEM = 4;
        /// <summary>
        /// The CRC modes replace the checksum byte with two CRC bytes, high byte first, so an SOH
        /// block is 133 bytes and an STX block 1029.
        /// </summary>
        public const uint OVERHEAD_YMODEM = 5;
        /// <summary>
        /// Protected copies of the control codes, so derived protocol classes can use them
        /// unqualified.
        /// </summary>
        protected const byte SOH = CpmControlCodes.SOH;
        protected const byte STX = CpmControlCodes.STX;
        protected const byte EOT = CpmControlCodes.EOT;
        protected const byte ACK = CpmControlCodes.ACK;
        protected const byte NAK = CpmControlCodes.NAK;
        protected const byte CAN = CpmControlCodes.CAN;
        protected const int SOH_BLOCK_SIZE = 128;
        protected const int STX_BLOCK_SIZE = 1024;

        /// <summary>
        /// The CP/M control codes the XModem family frames its blocks with.
        /// </summary>
        internal static class CpmControlCodes
        {
            public const byte SOH = 0x01;
            public const byte STX = 0x02;
            public const byte EOT = 0x04;
            public const byte ACK = 0x06;
            /// <summary>
            /// BS is sent as the trailing part of the cancel sequence in SendCancel.
            /// </summary>
            public const byte BS = 0x08;
            public const byte NAK = 0x15;
            public const byte CAN = 0x18;
            /// <summary>
            /// EOF pads a short final block out to its full block size before the checksum or CRC
            /// is computed over it.
            /// </summary>
            public const byte EOF = 0x1A;
        }

        #region Private Variables
        /// <summary>
        /// Current step of the receive state machine. None means idle, and the worker thread waits
        /// for it to reach None, so every path that ends a receive must set it.
        /// </summary>
        private XModemReceiveState _ReceiveState;
		/// <summary>
		/// Current step of the transmit state machine, with the same None rule as the receive
		/// state.
		/// </summary>
		private XModemTransmitState _TransmitState;
        /// <summary>
        /// Selects which state machine PortDataAvail and TimerExpired drive; set by Transmit or
        /// Receive before the worker starts.
        /// </summary>
        private bool _Receiving = false;
        /// <summary>
        /// Set by Transmit or Receive and cleared as the last step of FinishTransfer; Abort waits
        /// on it.
        /// </summary>
        private bool _InProgress = false;
        private XModemMode _Mode;
        private IPort _Port;
        private Thread TransferThread;
        private Stream _TransferStream;
        private XModemDataBlock _DataBlock = new XModemDataBlock();
        /// <summary>
        /// Next block number to send or expect. It starts at 1 and is a single byte, the same width
        /// as the number in the frame.
        /// </summary>
        private byte BlockNumber = 1;
        /// <summary>
        /// Timeouts in seconds. They become port timers in InitializeTransfer, so changing them
        /// mid-transfer has no effect until the next transfer.
        /// </summary>
        private int _HandshakeTimeout = 10;
        private int _CommTimeout = 10;
        private string _Filename = "";
        private DateTime StartTime = DateTime.Now;
        /// <summary>
        /// The delegates are created once so that FinishTransfer can remove the same instances
        /// InitializeTransfer added.
        /// </summary>
        private DataAvailEventHandler PortDataAvailHandler;
        private PortOpenCloseEventHandler PortOpenCloseHandler;
        private TimerExpiredEventHandler TimerExpiredHandler;
        private Thread TransmitDataThread;
        /// <summary>
        /// Set when a read returns fewer bytes than a block, so the next ACK ends the transfer with
        /// EOT instead of reading again.
        /// </summary>
        private bool LastBlockRead = false;
        /// <summary>
        /// Whether SendNextBlock builds 1024-byte blocks. It starts from Mode in QuickInitXModem
        /// and drops to 128 after repeated NAKs.
        /// </summary>
        private bool _Sending1KBlocks = false;
        /// <summary>
        /// Handles returned by Port.Timers.Add. They index the port's timer list and tell the two
        /// timers apart in TimerExpired.
        /// </summary>
        private int _HandshakeTimer = 0;
        private int _CommTimer = 0;
        protected ProtocolError LastError = ProtocolError.None;
        /// <summary>
        /// Counts every non-None error in the current transfer. SetError compares it with
        /// MaxErrors, and the NAK handling compares it with 5 for the 1K fall back.
        /// </summary>
        private int NumErrors = 0;
        private int _MaxErrors = 20;
        /// <summary>
        /// Streaming mode chosen by a 'G' handshake: the receiver sends no per-block ACKs, and any
        /// block error cancels the transfer.
        /// </summary>
        private bool _GMode = false;
        protected bool TransferFailed = false;
        /// <summary>
        /// When true, GetTransmitFile and GetReceiveFile raise no events and open no stream.
        /// </summary>
        private bool _SupressEvents = false;
        private string _ReceiveFile = "";
        #endregion

        /// <summary>
        /// Wraps the three port handlers in delegates held in fields, so they can be both
        /// subscribed and unsubscribed.
        /// </summary>
        public XModem()
        {
            PortDataAvailHandler = new DataAvailEventHandler(PortDataAvail);
            PortOpenCloseHandler = new PortOpenCloseEventHandler(PortOpenClose);
            TimerExpiredHandler = new TimerExpiredEventHandler(TimerExpired);
        }

        #region Public Methods
        /// <summary>
        /// Returns 4 for plain XModem and 5 for every other mode, because every other mode ends its
        /// blocks with a two-byte CRC.
        /// </summary>
        public static uint GetOverheadSize(XModemMode mode)
        {
            if (mode != XModemMode.XModem)
                return OVERHEAD_YMODEM;
            return OVERHEAD_XMODEM;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// When receiving, Mode picks the handshake byte and how blocks are checked. When
        /// transmitting, it sets the starting block size only; ValidateHandshake overwrites it with
        /// the mode the receiver asks for.
        /// </summary>
        public XModemMode Mode
        {
            get { return _Mode; }
            set { _Mode = value; }
        }
        public IPort Port
        {
            get { return _Port; }
            set { _Port = value; }
        }
        /// <summary>
        /// Seconds between handshake retries; read only when a transfer starts.
        /// </summary>
        public int HandshakeTimeout
        {
            get { return _HandshakeTimeout; }
            set { _HandshakeTimeout = value; }
        }
        /// <summary>
        /// Seconds to wait for the next byte or reply before TimerExpired treats it as a timeout;
        /// read only when a transfer starts.
        /// </summary>
        public int CommTimeout
        {
            get { return _CommTimeout; }
            set { _CommTimeout = value; }
        }
        public string Filename
        {
            get { return _Filename; }
            set { _Filename = value; }
        }
        /// <summary>
        /// Errors allowed before the transfer is cancelled. Zero or less turns the limit off,
        /// because SetError only aborts when MaxErrors is above zero.
        /// </summary>
        public int MaxErrors
        {
            get { return _MaxErrors; }
            set { _MaxErrors = value; }
        }
        #endregion

        #region Protected Properties
        /// <summary>
        /// Destination path of the current download. It starts as Filename and may be replaced by
        /// the AllowFileDownload handler.
        /// </summary>
        protected string ReceiveFile
        {
            get { return _ReceiveFile; }
            set { _ReceiveFile = value; }
        }
        protected XModemReceiveState ReceiveState
        {
            get { return _ReceiveState; }
            set { _ReceiveState = value; }
        }
        protected XModemTransmitState TransmitState
        {
            get { return _TransmitState; }
            set { _TransmitState = value; }
        }
        protected XModemDataBlock DataBlock
        {
            get { return _DataBlock; }
            set { _DataBlock = value; }
        }
        protected bool Receiving
        {
            get { return _Receiving; }
            set { _Receiving = value; }
        }
        protected Stream TransferStream
        {
            get { return _TransferStream; }
            set { _TransferStream = value; }
        }
        protected bool Sending1KBlocks
        {
            get { return _Sending1KBlocks; }
            set { _Sending1KBlocks = value; }
        }
        protected bool GMode
        {
            get { return _GMode; }
            set { _GMode = value; }
        }
        protected int CommTimer
        {
            get { return _CommTimer; }
            set { _CommTimer = value; }
        }
        protected int HandshakeTimer
        {
            get { return _HandshakeTimer; }
            set { _HandshakeTimer = value; }
        }
        protected bool SuppressEvents
        {
            get { return _SupressEvents; }
            set { _SupressEvents = value; }
        }

        #endregion

        #region Events
        public event ProgressEventHandler Progress;
        public event ErrorEventHandler Error;
        public event CompleteEventHandler Complete;
        /// <summary>
        /// Raised once per download in GetReceiveFile. Its handler may skip the file, rename it,
        /// ask for append, or supply its own stream.
        /// </summary>
        public event AllowFileDownloadEventHandler AllowFileDownload;
        public event GetFilenameToDownloadEventHandler GetFilenameToDownload;
        public event FileDownloadedEventHandler FileDownloaded;
        /// <summary>
        /// Raised in GetTransmitFile. Its handler names the source file or supplies a stream to
        /// send from.
        /// </summary>
        public event TransmitNextFileEventHandler TransmitNextFile;
        public event NoFilesEventHandler NoFiles;
        #endregion
        #region Common Protocol Methods
        /// <summary>
        /// Called after a received EOT has been handled and the stream closed. The base version
        /// only acknowledges the EOT; overrides can change what is sent.
        /// </summary>
        protected virtual void HandleEOTReceived()
        {
            SendAck();
        }
        /// <summary>
        /// Records the error, counts it unless it is None, and always reports progress. With
        /// MaxErrors 20, errors 1 to 20 are only counted; the 21st makes NumErrors 21, so the
        /// transfer is marked failed, cancelled, and Error is raised. NoAbort set to true counts
        /// the error but never cancels. Passing None also clears LastError.
        /// </summary>
        protected void SetError(ProtocolError Error, TransferState State, bool NoAbort)
        {
            LastError = Error;
            if (Error != ProtocolError.None)
                NumErrors++;
            DoProgress(State);
            if (!NoAbort && NumErrors > MaxErrors && Error != ProtocolError.None && MaxErrors > 0)
            {
                TransferFailed = true;
                Cancel();
                OnError(new ErrorEventArgs(Error));
            }
        }
        protected void SetError(ProtocolError Error, TransferState State)
        {
            SetError(Error, State, false);
        }
        /// <summary>
        /// Reports the stream's length and position as ints. With no stream open, for example
        /// before the file is chosen or after it is closed, the length is -1 and the position 0.
        /// </summary>
        protected void DoProgress(TransferState State)
        {
            int t = -1;
            int tp = 0;
            if (_TransferStream != null)
            {
                t = (int)_TransferStream.Length;
                tp = (int)_TransferStream.Position;
            }
            ProgressEventArgs pe = new ProgressEventArgs(tp, t, NumErrors,
                LastError, StartTime, State);
            OnProgress(pe);
        }
        /// <summary>
        /// Each Send helper logs and then writes one control code directly to the port, with no
        /// waiting.
        /// </summary>
        protected void SendAck()
        {
            Port.Log.AddDebugEntry(new DebugLogRecord("Sending ACK", DebugLogType.Protocol, DebugLogSubType.Status, 0));
            _Port.Put(CpmControlCodes.ACK);
        }
        protected void SendNak()
        {
            Port.Log.AddDebugEntry(new DebugLogRecord("Sending NAK", DebugLogType.Protocol, DebugLogSubType.Status, 0));
            _Port.Put(CpmControlCodes.NAK);
        }
        protected void SendEot()
        {
            Port.Log.AddDebugEntry(new DebugLogRecord("Sending EOT", DebugLogType.Protocol, DebugLogSubType.Status, 0));
            _Port.Put(CpmControlCodes.EOT);
        }
        /// <summary>
        /// Three CANs followed by three backspaces. The state machines in this class treat two CANs
        /// in a row as a cancel, so this sequence is recognised by the other side if it runs the
        /// same code.
        /// </summary>
        protected void SendCancel()
        {
            Port.Log.AddDebugEntry(new DebugLogRecord("Sending Cancel", DebugLogType.Protocol, DebugLogSubType.Status, 0));
            _Port.Put(new byte[] {CpmControlCodes.CAN, CpmControlCodes.CAN, 
                CpmControlCodes.CAN, CpmControlCodes.BS, CpmControlCodes.BS,
                CpmControlCodes.BS});
        }
        /// <summary>
        /// Receiver's opening byte: 'G' when streaming, otherwise NAK for checksum XModem and 'C'
        /// for the CRC and 1K modes. It is sent again each time the handshake timer expires while
        /// receiving.
        /// </summary>
        protected void SendHandshake()
        {
            Port.Log.AddDebugEntry(new DebugLogRecord("Sending handshake", DebugLogType.Protocol, DebugLogSubType.Status, 0));
            if (_GMode)
                _Port.Put('G');
            else
            {
                switch (_Mode)
                {
                    case XModemMode.XModem:
                        _Port.Put(CpmControlCodes.NAK);
                        break;
                    case XModemMode.XModem1K:
                    case XModemMode.XModemCrc:
                        _Port.Put((byte)'C');
                        break;
                }
            }
        }
        /// <summary>
        /// Reads the next chunk of the stream and sends it as one framed block, then arms the comm
        /// timer to wait for the reply. A read of zero bytes means the data ran out exactly on a
        /// block boundary. For example, a 256-byte file in 128-byte blocks sends blocks 1 and 2,
        /// and the third read returns 0, so EOT goes out here.
        /// </summary>
        protected void SendNextBlock()
        {
            uint bs = _Sending1KBlocks ? BLOCKSIZE_1024 : BLOCKSIZE_128;
            _DataBlock.StartNewBlock(bs, OVERHEAD_XMODEM);
            _DataBlock.Data = new byte[bs];
            int br = _TransferStream.Read(_DataBlock.Data, 0, (int)bs);
            // End of data: sends EOT, closes the stream and waits in FinishTransfer for the
            // receiver's ACK.
            if (br == 0)
            {
                SendEot();
                TransferStream.Close();
                TransferStream = null;
                _TransmitState = XModemTransmitState.FinishTransfer;
                _Port.Timers[CommTimer].Enabled = true;
                return;
            }
            else if (br < bs)
            {
                // A short final block in 1K mode that would fit in 128 bytes is sent as an SOH
                // block. For example, 100 remaining bytes go out as 128 bytes with 28 EOF bytes of
                // padding rather than 1024 bytes with 924. Either way LastBlockRead ends the
                // transfer on the next ACK.
                if (bs > BLOCKSIZE_128 && br < BLOCKSIZE_128)
                    bs = BLOCKSIZE_128;
                LastBlockRead = true;
            }
            Port.Log.AddDebugEntry(new DebugLogRecord("Sending block " + BlockNumber.ToString(), DebugLogType.Protocol, DebugLogSubType.Status, 0));
            _DataBlock.BlockSize = bs;
            _DataBlock.ActualDataLength = (uint)br;
            // Uses the current Mode for framing, so after a 'C' handshake with 1K blocks still
            // selected, blocks go out as STX frames with a CRC.
            _DataBlock.FormatTransmitDataBlock(_Mode, BlockNumber);
            Port.Put(_DataBlock.FullBlock);
            _Port.Timers[CommTimer].Enabled = true;
            // Advanced only after the block is sent, so ResendThisBlock and the 1K fall back can
            // still refer to the number of the block in flight.
            BlockNumber++;
        }
        /// <summary>
        /// Sends the last framed block unchanged, including its block number, so the receiver sees
        /// exactly the same frame again.
        /// </summary>
        protected void ResendThisBlock()
        {
            Port.Put(_DataBlock.FullBlock);
        }
        protected byte[] FormatHandshake()
        {
            byte[] res = new byte[1];
            switch (_Mode)
            {
                case XModemMode.XModem:
                    res[0] = CpmControlCodes.NAK;
                    break;
                case XModemMode.XModem1K:
                case XModemMode.XModemCrc:
                    res[0] = 67;
                    break;
            }
            return res;
        }
        /// <summary>
        /// Sender side: adopts the mode the receiver asked for. NAK selects checksum XModem, 'C'
        /// (67) selects CRC, and 'G' (71) selects 1K with streaming. Any other byte returns false
        /// and leaves Mode and GMode unchanged.
        /// </summary>
        protected bool ValidateHandshake(byte[] Handshake)
        {
            switch (Handshake[0])
            {
                case CpmControlCodes.NAK:
                    _Mode = XModemMode.XModem;
                    GMode = false;
                    break;
                case 67:
                    _Mode = XModemMode.XModemCrc;
                    GMode = false;
                    break;
                case 71:
                    _Mode = XModemMode.XModem1K;
                    GMode = true;
                    break;
                default:
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Tests the same three handshake bytes as ValidateHandshake without changing Mode or
        /// GMode.
        /// </summary>
        protected bool IsValidHandshake(byte handshake)
        {
            bool res = false;
            switch (handshake)
            {
                case CpmControlCodes.NAK:
                case 67:
                case 71:
                    res = true;
                    break;
            }
            return res;
        }
        protected bool AllBlocksSent()
        {
            return false;
        }
        /// <summary>
        /// Writes the whole payload of BlockSize bytes, so the EOF padding of the last block ends
        /// up in the file; the frame carries no length field that could be used to trim it.
        /// </summary>
        protected void ProcessDataBlock(XModemDataBlock block)
        {
            _TransferStream.Write(block.Data, 0, (int)block.BlockSize);
        }
        /// <summary>
        /// Marks the transfer failed, switches the active state machine to CancelTransfer, sends
        /// the cancel sequence and arms the comm timer. The transfer then ends either when the next
        /// byte arrives, because the CancelTransfer case sets None, or when the comm timer expires
        /// in that state. Returns at once when nothing is in progress.
        /// </summary>
        public void Cancel()
        {
            if (!InProgress)
                return;
            Port.Log.AddDebugEntry(new DebugLogRecord("Cancelling transfer", DebugLogType.Protocol, DebugLogSubType.Cancel, 0));
            TransferFailed = true;
            if (_Receiving)
            {
                _ReceiveState = XModemReceiveState.CancelTransfer;
                SendCancel();
                _Port.Timers[CommTimer].Enabled = true;
            }
            else
            {
                _TransmitState = XModemTransmitState.CancelTransfer;
                SendCancel();
                _Port.Timers[CommTimer].Enabled = true;
            }
        }
        /// <summary>
        /// Sends the cancel sequence, forces both states to None so the worker's wait loop exits,
        /// and blocks until FinishTransfer on the worker thread clears _InProgress. It polls every
        /// 10 ms.
        /// </summary>
        public void Abort()
        {
            if (!InProgress)
                return;
            Port.Log.AddDebugEntry(new DebugLogRecord("Aborting transfer", DebugLogType.Protocol, DebugLogSubType.Cancel, 0));
            if (_Port != null)
                SendCancel();
            _ReceiveState = XModemReceiveState.None;
            _TransmitState = XModemTransmitState.None;
            while (InProgress)
                System.Threading.Thread.Sleep(10);
        }
        /// <summary>
        /// Opens the source for a transmit. A stream already in place is kept; otherwise the
        /// TransmitNextFile handler either supplies a stream or leaves a file name that is opened
        /// read-only, with other readers allowed. An exception from opening the file reaches
        /// TransmitThread, which marks the transfer failed.
        /// </summary>
        protected void GetTransmitFile()
        {
            if (_SupressEvents)
                return;
            if (_TransferStream != null)
                return;
            TransmitNextFileEventArgs pe = new TransmitNextFileEventArgs(_Filename, true);
            OnTransmitNextFile(pe);
            if (!pe.TransferFromStream)
            {
                Port.Log.AddDebugEntry(new DebugLogRecord("Transmitting " + pe.SourceFilename, DebugLogType.Protocol, DebugLogSubType.Status, 0));
                _TransferStream = new FileStream(pe.SourceFilename,
                    FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            else
            {
                Port.Log.AddDebugEntry(new DebugLogRecord("Transmitting from file", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                TransferStream = pe.TransferStream;
            }
        }
        /// <summary>
        /// Chooses the destination for a receive. It passes the existing file's size and last write
        /// time, or 0 and MinValue if the file does not exist, to the AllowFileDownload handler.
        /// </summary>
        protected void GetReceiveFile()
        {
            ReceiveFile = Filename;
            if (_TransferStream != null)
                return;
            if (_SupressEvents)
                return;
            int FileSize = 0;
            DateTime FileLastDate = DateTime.MinValue;
            bool FileExists = false;
            if (File.Exists(_Filename))
            {
                FileExists = true;
                FileInfo fi = new FileInfo(_Filename);
                FileSize = (int)fi.Length;
                FileLastDate = fi.LastWriteTime;
            }
            AllowFileDownloadEventArgs pe =
                new AllowFileDownloadEventArgs(_Filename, _Filename, 0, FileSize,
                DateTime.MinValue, FileLastDate, FileExists,
                false, false, false);
            OnAllowFileDownload(pe);
            // Skipping cancels the transfer, which sets the receive state to CancelTransfer;
            // ReceiveThread checks for that state before it sends the handshake.
            if (pe.Skip)
            {
                Port.Log.AddDebugEntry(new DebugLogRecord("Skipping file", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                Cancel();
            }
            else
            {
                ReceiveFile = pe.DestFilename;
                if (pe.TransferToStream)
                {
                    Port.Log.AddDebugEntry(new DebugLogRecord("Receiving to stream", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                    _TransferStream = pe.TransferStream;
                }
                else
                {
                    // Creates any missing parent directory first, so a handler can redirect the
                    // file into a new folder.
                    string s = Path.GetDirectoryName(ReceiveFile);
                    if (s != null && s.Length > 0)
                    {
                        if (!Directory.Exists(s))
                            Directory.CreateDirectory(s);
                    }
                    Port.Log.AddDebugEntry(new DebugLogRecord("Receiving to " + ReceiveFile, DebugLogType.Protocol, DebugLogSubType.Status, 0));
                    // Append keeps the existing content, and Create truncates it. FileShare.Read
                    // lets other code read the file while it is being written.
                    _TransferStream = new FileStream(ReceiveFile, pe.Append ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.Read);
                }
            }
        }
        /// <summary>
        /// Receive state machine, fed one byte at a time. WaitForBlock ignores any byte other than
        /// SOH, STX, EOT or CAN. A block header starts collecting a frame; EOT finishes the file;
        /// the first CAN waits for a second. Every path that ends the transfer sets the state to
        /// None.
        /// </summary>
        protected virtual void ProcessReceiveChar(byte c)
        {
            switch (_ReceiveState)
            {
                case XModemReceiveState.WaitForBlock:
                    if (c == CpmControlCodes.SOH || c == CpmControlCodes.STX)
                    {
                        // Once the first block or EOT arrives, handshake retries stop. The
                        // handshake timer is not re-armed later in this receive.
                        _Port.Timers[_HandshakeTimer].Enabled = false;
                        Port.Log.AddDebugEntry(new DebugLogRecord("XModem Block Start Found", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                        // The header byte alone sets the payload size, so the sender can switch
                        // between 128 and 1024-byte blocks from one block to the next.
                        _DataBlock.StartNewBlock(c == CpmControlCodes.SOH ? BLOCKSIZE_128 : BLOCKSIZE_1024,
                            GetOverheadSize(Mode));
                        _DataBlock.AddCharacterToDataBlock(c);
                        Port.Log.AddDebugEntry(new DebugLogRecord("XModem BlockSize: " 
                            + _DataBlock.BlockSize.ToString(CultureInfo.InvariantCulture), DebugLogType.Protocol, DebugLogSubType.Status, 0));
                        DoProgress(TransferState.ReceivingData);
                        _ReceiveState = XModemReceiveState.CollectBlock;
                        _Port.Timers[CommTimer].Enabled = true;
                    }
                    else if (c == CpmControlCodes.EOT)
                    {
                        // End of file. FileDownloaded is raised with the stream still open, so
                        // handlers can read its position or content. PreOnFileDownloaded runs just
                        // before it.
                        _Port.Timers[_HandshakeTimer].Enabled = false;
                        Port.Log.AddDebugEntry(new DebugLogRecord("XModem EOT Found", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                        DoProgress(TransferState.CleaningUp);
                        PreOnFileDownloaded();
                        FileDownloadedEventArgs pe = new FileDownloadedEventArgs(TransferStream,
                            ReceiveFile, (int)TransferStream.Position);
                        OnFileDownloaded(pe);
                        // A FileDownloaded handler that closes the port triggers PortOpenClose,
                        // which sets the state to None. In that case the stream is left for
                        // FinishTransfer to close and no ACK is sent.
                        if (_ReceiveState != XModemReceiveState.None)
                        {
                            FinishFileDownload();
                            HandleEOTReceived();
                            _Port.Timers[CommTimer].Enabled = true;
                            _ReceiveState = XModemReceiveState.None;
                        }
                        else
                            Port.Log.AddDebugEntry(new DebugLogRecord("Port closed during FileDownloaded event", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                    }
                    else if (c == CpmControlCodes.CAN)
                    {
                        // The first CAN may be line noise; only a second CAN in the next byte is
                        // treated as a real cancel.
                        _Port.Timers[_HandshakeTimer].Enabled = false;
                        Port.Log.AddDebugEntry(new DebugLogRecord("XModem Cancel 1 Found", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                        DoProgress(TransferState.Cancelling);
                        _ReceiveState = XModemReceiveState.CancelDetected;
                        _Port.Timers[CommTimer].Enabled = true;
                    }
                    break;
                case XModemReceiveState.CollectBlock:
                    // Bytes are appended until the frame reaches its size plus overhead;
                    // AddCharacterToDataBlock drops any beyond the buffer.
                    _DataBlock.AddCharacterToDataBlock(c);
                    if (_DataBlock.HaveCompleteBlock)
                    {
                        Port.Log.AddDebugEntry(new DebugLogRecord("XModem Complete Block Found", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                        if (_DataBlock.IsValidDataBlock(_Mode))
                        {
                            Port.Log.AddDebugEntry(new DebugLogRecord("Good Block", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                            // The expected block: ACK it, unless streaming, then write it. The ACK
                            // goes out before the write, so the sender can prepare the next block
                            // while the data is stored.
                            if (_DataBlock.BlockNumber == BlockNumber)
                            {
                                Port.Log.AddDebugEntry(new DebugLogRecord("Good block number", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                                BlockNumber++;
                                if (!_GMode)
                                    SendAck();
                                ProcessDataBlock(_DataBlock);
                                _Port.Timers[CommTimer].Enabled = true;
                            }
                            else if (_DataBlock.BlockNumber == BlockNumber - 1)
                            {
                                // A repeat of the previous block means the sender missed the ACK.
                                // It is acknowledged again but not written, so the file gets no
                                // duplicate data.
                                Port.Log.AddDebugEntry(new DebugLogRecord("Duplicate block number", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                                if (!_GMode)
                                    SendAck();
                                _Port.Timers[CommTimer].Enabled = true;
                            }
                            else
                            {
                                // Any other number is out of sequence. The NAK asks for a resend
                                // and the error counts toward MaxErrors.
                                Port.Log.AddDebugEntry(new DebugLogRecord("Bad block number", DebugLogType.Protocol, DebugLogSubType.Error, 0));
                                SendNak();
                                SetError(ProtocolError.BadBlockNumber, TransferState.ReceivingData);
                                // In streaming mode the sender does not wait for replies and
                                // cannot resend, so any bad block ends the transfer.
                                if (_GMode)
                                    Cancel();
                                _Port.Timers[CommTimer].Enabled = true;
                            }
                        }
                        else
                        {
                            Port.Log.AddDebugEntry(new DebugLogRecord("Bad Block", DebugLogType.Protocol, DebugLogSubType.Error, 0));
                            SendNak();
                            SetError(_DataBlock.LastError, TransferState.ReceivingData);
                            if (_GMode)
                                Cancel();
                        }
                        DoProgress(TransferState.ReceivingData);
                        // After any complete frame, good or bad, the next byte is expected to
                        // start a new block or be an EOT.
                        _ReceiveState = XModemReceiveState.WaitForBlock;
                    }
                    break;
                case XModemReceiveState.EndOfTransfer:
                    Port.Log.AddDebugEntry(new DebugLogRecord("XModem Transfer Complete", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                    SendAck();
                    DoProgress(TransferState.CleaningUp);
                    _Port.Timers[CommTimer].Enabled = true;
                    _ReceiveState = XModemReceiveState.None;
                    break;
                case XModemReceiveState.CancelDetected:
                    // Second CAN in a row: the sender cancelled, so the transfer is ended as
                    // cancelled.
                    if (c == CpmControlCodes.CAN)
                    {
                        Port.Log.AddDebugEntry(new DebugLogRecord("XModem Cancel 2 found", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                        SetError(ProtocolError.Cancelled, TransferState.SendingData);
                        Cancel();
                        _ReceiveState = XModemReceiveState.None;
                    }
                    else
                    {
                        // A CAN followed by anything else is treated as a damaged block: NAK,
                        // counted as BadCrc, and back to waiting for a block. The byte that broke
                        // the pair is dropped.
                        Port.Log.AddDebugEntry(new DebugLogRecord("XModem Erroneous Cancel", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                        SendNak();
                        _ReceiveState = XModemReceiveState.WaitForBlock;
                        SetError(ProtocolError.BadCrc, TransferState.ReceivingData);
                        _Port.Timers[CommTimer].Enabled = true;
                    }
                    break;
                // Reached through Cancel: any reply byte ends the transfer after the cancel
                // sequence is sent once more.
                case XModemReceiveState.CancelTransfer:
                    Port.Log.AddDebugEntry(new DebugLogRecord("XModem Cancelling Transfer", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                    SendCancel();
                    SetError(ProtocolError.Cancelled, TransferState.ReceivingData);
                    Cancel();
                    _ReceiveState = XModemReceiveState.None;
                    break;
            }
        }
        /// <summary>
        /// Transmit state machine. It waits for a handshake byte, then either streams all blocks on
        /// a separate thread (GMode) or sends one block per ACK. NAK triggers a resend, two CANs
        /// cancel, and EOT is repeated until it is acknowledged.
        /// </summary>
        protected virtual void ProcessTransmitchar(byte c)
        {
            switch (_TransmitState)
            {
                case XModemTransmitState.WaitForHandshake:
                    // Bytes that are not one of the three handshake codes are ignored here, while
                    // the handshake timer keeps running.
                    if (ValidateHandshake(new byte[] { c }))
                    {
                        Port.Log.AddDebugEntry(new DebugLogRecord("Received handshake", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                        _Port.Timers[_HandshakeTimer].Enabled = false;
                        if (GMode)
                        {
                            Port.Log.AddDebugEntry(new DebugLogRecord("GMode", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                            // In streaming mode no replies are expected per block, so the data
                            // thread sends everything without waiting.
                            _TransmitState = XModemTransmitState.GModeDataSend;
                            StartTransmitDataThread();
                        }
                        else
                        {
                            // Sends block 1; from here each ACK pulls the next block.
                            SendNextBlock();
                            _TransmitState = XModemTransmitState.WaitForBlockReply;
                        }
                        DoProgress(TransferState.WaitingForHandshake);
                        _Port.Timers[CommTimer].Enabled = true;
                    }
                    break;
                case XModemTransmitState.WaitForBlockReply:
                    if (c == CpmControlCodes.ACK)
                    {
                        // The last short block has been acknowledged, so EOT goes out now instead
                        // of another read.
                        if (LastBlockRead)
                        {
                            Port.Log.AddDebugEntry(new DebugLogRecord("Last block sent", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                            SendEot();
                            TransferStream.Close();
                            TransferStream = null;
                            _TransmitState = XModemTransmitState.FinishTransfer;
                        }
                        else
                            SendNextBlock();
                        DoProgress(TransferState.SendingData);
                        _Port.Timers[CommTimer].Enabled = true;
                    }
                    else if (c == CpmControlCodes.CAN)
                    {
                        // The first CAN is held until the next byte shows whether it is a real
                        // cancel.
                        Port.Log.AddDebugEntry(new DebugLogRecord("Cancel 1 received", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                        _TransmitState = XModemTransmitState.CancelDetected;
                        _Port.Timers[CommTimer].Enabled = true;
                    }
                    else if (c == CpmControlCodes.NAK)
                    {
                        Port.Log.AddDebugEntry(new DebugLogRecord("Block transmission error. Resending", DebugLogType.Protocol, DebugLogSubType.Error, 0));
                        // The resend goes out before SetError, because SetError may cancel the
                        // transfer once MaxErrors is passed. When this NAK brings the fall back
                        // to 128-byte blocks below, only the fall back sends the data again.
                        if (!(NumErrors >= 5 && _Sending1KBlocks))
                            ResendThisBlock();
                        SetError(ProtocolError.BadCrc, TransferState.SendingData);
                        // With a counter of 5 before this NAK, SetError raises it to 6, so the
                        // sixth error switches 1K sending down to 128-byte blocks. The check uses
                        // ">" after SetError to match the ">=" test before it.
                        if (NumErrors > 5 && _Sending1KBlocks)
                        {
                            Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Error, 0,
                                "Difficulties in sending 1k blocks, changing to 128 bytes");
                            _Sending1KBlocks = false;
                            // Moves the stream back by the bytes of the failed block and reuses
                            // its number. The data is then sent again as a 128-byte block, and the
                            // rest of that 1K block follows in later blocks. For example, a NAKed
                            // 1024-byte block 7 becomes a 128-byte block 7, followed by blocks 8
                            // onward.
                            _TransferStream.Position -= _DataBlock.ActualDataLength;
                            BlockNumber--;
                            SendNextBlock();
                        }
                        DoProgress(TransferState.SendingData);
                        _Port.Timers[CommTimer].Enabled = true;
                    }
                    break;
                case XModemTransmitState.FinishTransfer:
                    DoProgress(TransferState.CleaningUp);
                    Port.Log.AddDebugEntry(new DebugLogRecord("Ending transfer", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                    // Any reply other than ACK to the EOT, including noise, makes the sender
                    // repeat the EOT and wait again.
                    if (c != CpmControlCodes.ACK)
                    {
                        SendEot();
                        _Port.Timers[CommTimer].Enabled = true;
                    }
                    else
                        _TransmitState = XModemTransmitState.None;
                    break;
                // Second CAN in a row: the receiver cancelled, so the transfer is ended as
                // cancelled.
                case XModemTransmitState.CancelDetected:
                    if (c == CpmControlCodes.CAN)
                    {
                        Port.Log.AddDebugEntry(new DebugLogRecord("Cancel 2 received", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                        SetError(ProtocolError.Cancelled, TransferState.SendingData);
                        Cancel();
                        _TransmitState = XModemTransmitState.None;
                    }
                    else
                    {
                        // A CAN followed by anything else is taken as a garbled reply. The block
                        // is resent and the error is counted as BadData.
                        Port.Log.AddDebugEntry(new DebugLogRecord("Erroneous cancel received", DebugLogType.Protocol, DebugLogSubType.Error, 0));
                        ResendThisBlock();
                        _TransmitState = XModemTransmitState.WaitForBlockReply;
                        SetError(ProtocolError.BadData, TransferState.SendingData);
                        _Port.Timers[CommTimer].Enabled = true;
                    }
                    break;
                // Reached through Cancel: any byte ends the transmit after the cancel sequence is
                // sent once more.
                case XModemTransmitState.CancelTransfer:
                    Port.Log.AddDebugEntry(new DebugLogRecord("Cancelling transmit", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                    SendCancel();
                    SetError(ProtocolError.Cancelled, TransferState.Cancelling);
                    Cancel();
                    _TransmitState = XModemTransmitState.None;
                    break;
                // While streaming, a NAK means the receiver found a bad block. It will not accept
                // a resend in this mode, so the transfer is cancelled.
                case XModemTransmitState.GModeDataSend:
                    if (c == CpmControlCodes.NAK)
                    {
                        Port.Log.AddDebugEntry(new DebugLogRecord("GMode block NAK", DebugLogType.Protocol, DebugLogSubType.Error, 0));
                        Cancel();
                    }
                    break;
                case XModemTransmitState.GModeWaitForAck:
                    if (c == CpmControlCodes.ACK)
                    {
                        Port.Log.AddDebugEntry(new DebugLogRecord("GMode transmit successful", DebugLogType.Protocol, DebugLogSubType.Status, 0));
                        _TransmitState = XModemTransmitState.None;
                    }
                    else
                    {
                        // As in FinishTransfer, any other reply to EOT makes the sender repeat it.
                        SendEot();
                        _Port.Timers[CommTimer].Enabled = true;
                    }
                    break;
            }
        }
        #endregion
        #region Receive and Transmit Methods
        /// <summary>
        /// Streaming sender run on its own thread. It sends blocks back to back with no waiting for
        /// replies, closes the source and then sends EOT. It relies on the stream reporting Length,
        /// and on SendNextBlock advancing Position.
        /// </summary>
        protected void TransmitData()
        {
            Port.Log.AddDebugEntry(new DebugLogRecord("Transmitting data using GMode", DebugLogType.Protocol, DebugLogSubType.Status, 0));
            while (TransferStream.Position < TransferStream.Length)
                SendNextBlock();
            TransferStream.Close();
            TransferStream = null;
            // The state changes before EOT goes out, so a fast ACK is handled by GModeWaitForAck
            // rather than by GModeDataSend, where it would be ignored.
            _TransmitState = XModemTransmitState.GModeWaitForAck;
            SendEot();
            Port.Log.AddDebugEntry(new DebugLogRecord("GMode data transmission complete", DebugLogType.Protocol, DebugLogSubType.Status, 0));
        }
        /// <summary>
        /// Starts TransmitData on a new thread, then sleeps one millisecond before returning.
        /// </summary>
        protected void StartTransmitDataThread()
        {
            TransmitDataThread = new Thread(new ThreadStart(TransmitData));
			Platform.Threading.SetupThread(TransmitDataThread, "XModem GMode Sender");			
            TransmitDataThread.Start();
            Thread.Sleep(1);
        }
        /// <summary>
        /// Resets the per-transfer counters and flags so one instance can run transfer after
        /// transfer. The 1K block choice comes from the configured Mode.
        /// </summary>
        protected void QuickInitXModem()
        {
            TransferFailed = false;
            BlockNumber = 1;
            LastError = ProtocolError.None;
            NumErrors = 0;
            StartTime = DateTime.Now;
            _Sending1KBlocks = (_Mode == XModemMode.XModem1K);
            LastBlockRead = false;
            LastError = ProtocolError.None;
        }
        /// <summary>
        /// Hooks the port events and creates both timers, disabled at first. It must run before any
        /// state is set, so the port bytes reach the state machines and the timer handles are
        /// valid.
        /// </summary>
        protected virtual void InitializeTransfer()
        {
            Port.DataAvail += PortDataAvailHandler;
            Port.PortOpenClose += PortOpenCloseHandler;
            Port.TimerExpired += TimerExpiredHandler;
            QuickInitXModem();
            _HandshakeTimer = _Port.Timers.Add(new TimerTrigger(TimeSpan.FromSeconds(_HandshakeTimeout), false, false));
            _CommTimer = _Port.Timers.Add(new TimerTrigger(TimeSpan.FromSeconds(_CommTimeout), false, false));
        }
        /// <summary>
        /// Closes and releases the download stream after EOT, so FinishTransfer finds nothing left
        /// to close.
        /// </summary>
        protected virtual void FinishFileDownload()
        {
            if (TransferStream != null)
            {
                TransferStream.Close();
                TransferStream = null;
            }
        }
        /// <summary>
        /// Undoes InitializeTransfer, reports the result and closes any stream still open, for
        /// example after a failure.
        /// </summary>
        protected virtual void FinishTransfer()
        {
            Port.DataAvail -= PortDataAvailHandler;
            Port.PortOpenClose -= PortOpenCloseHandler;
            Port.TimerExpired -= TimerExpiredHandler;
            _Port.Timers.Remove(_HandshakeTimer);
            _Port.Timers.Remove(_CommTimer);
            // A failure with no recorded error, such as a skip or an exception, is reported to
            // Complete as Cancelled.
            if (TransferFailed && LastError == ProtocolError.None)
                LastError = ProtocolError.Cancelled;
            CompleteEventArgs c = new CompleteEventArgs((TransferFailed ? LastError : ProtocolError.None));
            OnComplete(c);
            if (_TransferStream != null)
                _TransferStream.Close();
            // Cleared last, so Abort returns and a new Transmit or Receive is accepted only after
            // Complete has been raised and the handlers are detached.
            _InProgress = false;
        }
        /// <summary>
        /// Hook that derived classes can override; it runs just before FileDownloaded is raised for
        /// a finished download.
        /// </summary>
        protected virtual void PreOnFileDownloaded()
        {
        }
        /// <summary>
        /// Runs on the transfer thread and spins until the port-driven state machine returns to
        /// None. If opening the source throws, the transfer fails; the finally block ensures
        /// completion is always reported and the handlers detached.
        /// </summary>
        protected virtual void TransmitThread()
        {
            Port.Log.AddDebugEntry(new DebugLogRecord("XModem: Transmit start", DebugLogType.Protocol, DebugLogSubType.Start, 0));
            InitializeTransfer();
            try
            {
                GetTransmitFile();
                _Port.Timers[_HandshakeTimer].Enabled = true;
                _TransmitState = XModemTransmitState.WaitForHandshake;
                // Busy-waits with Sleep(0). The state returns to None on the final ACK, on a
                // cancel, when the port closes, or when the comm timer expires after a cancel.
                while (_TransmitState != XModemTransmitState.None)
                    System.Threading.Thread.Sleep(0);
            }
            catch (Exception ex)
            {
                Port.Log.AddDebugEntry(new DebugLogRecord("XModem: " + ex.Message, DebugLogType.Protocol, DebugLogSubType.Error, 0));
                TransferFailed = true;
            }
            finally
            {
                FinishTransfer();
                Port.Log.AddDebugEntry(new DebugLogRecord("XModem: Transmit end", DebugLogType.Protocol, DebugLogSubType.End, 0));
            }
        }
        /// <summary>
        /// Receive counterpart of TransmitThread: choose the destination, send the first handshake,
        /// then spin until the receive state returns to None. Exceptions mark the transfer failed,
        /// and FinishTransfer runs in any case.
        /// </summary>
        protected virtual void ReceiveThread()
        {
            Port.Log.AddDebugEntry(new DebugLogRecord("XModem: Receive start", DebugLogType.Protocol, DebugLogSubType.Start, 0));
            InitializeTransfer();
            try
            {
                GetReceiveFile();
                // If the file was skipped, Cancel has already set CancelTransfer, so no handshake
                // is sent and the loop below waits for that cancel to finish.
                if (_ReceiveState != XModemReceiveState.CancelTransfer)
                {
                    SendHandshake();
                    _Port.Timers[_HandshakeTimer].Enabled = true;
                    _ReceiveState = XModemReceiveState.WaitForBlock;
                }
                while (_ReceiveState != XModemReceiveState.None)
                    System.Threading.Thread.Sleep(0);
            }
            catch (Exception ex)
            {
                Port.Log.AddDebugEntry(new DebugLogRecord("XModem: " + ex.Message, DebugLogType.Protocol, DebugLogSubType.Error, 0));
                TransferFailed = true;
            }
            finally
            {
                FinishTransfer();
                Port.Log.AddDebugEntry(new DebugLogRecord("XModem: Receive end", DebugLogType.Protocol, DebugLogSubType.End, 0));
            }
        }
        /// <summary>
        /// Starts TransmitThread as the transfer's worker, then sleeps one millisecond before
        /// returning; CreateReceiveThread does the same for receiving.
        /// </summary>
        protected void CreateTransmitThread()
        {
            TransferThread = new Thread(new ThreadStart(TransmitThread));
			Platform.Threading.SetupThread(TransferThread, "XModem Transmit");			
            TransferThread.Start();
            Thread.Sleep(1);
        }
        protected void CreateReceiveThread()
        {
            TransferThread = new Thread(new ThreadStart(ReceiveThread));
			Platform.Threading.SetupThread(TransferThread, "XModem Receive");						
            TransferThread.Start();
            Thread.Sleep(1);
        }
        #endregion
        #region Port Events

        /// <summary>
        /// Takes the received bytes once and hands them to the state machine of the current
        /// direction in order, so a single event may move through several states.
        /// </summary>
        protected void PortDataAvail(object sender, DataAvailEventArgs e)
        {
            byte[] data = e.Data();
            foreach (byte c in data)
            {
                if (_Receiving)
                    ProcessReceiveChar(c);
                else
                    ProcessTransmitchar(c);
            }
        }
        /// <summary>
        /// Closing the port during an active transfer marks it failed with PortClosed. Setting both
        /// states to None lets the worker's loop exit and run FinishTransfer.
        /// </summary>
        protected virtual void PortOpenClose(object sender, PortOpenCloseEventArgs e)
        {
            if (!e.Open && _InProgress)
            {
                Port.Log.AddDebugEntry(new DebugLogRecord("Port closed", DebugLogType.Protocol, DebugLogSubType.Verbose, 0));
                if (_TransmitState != XModemTransmitState.None || _ReceiveState != XModemReceiveState.None)
                {
                    TransferFailed = true;
                    LastError = ProtocolError.PortClosed;
                }
                _TransmitState = XModemTransmitState.None;
                _ReceiveState = XModemReceiveState.None;
            }
        }
        /// <summary>
        /// Each timer is disabled before it is handled, so it fires once per arming. The handshake
        /// timer re-arms itself every time and, when receiving, sends the handshake again; this
        /// repeats until the first block or the sender's handshake turns it off.
        /// </summary>
        protected virtual void TimerExpired(object sender, TimerExpiredEventArgs e)
        {
            _Port.Timers[e.Handle].Enabled = false;
            if (e.Handle == _HandshakeTimer)
            {
                Port.Log.AddDebugEntry(new DebugLogRecord("Handshake Timeout", DebugLogType.Protocol, DebugLogSubType.Timeout, 0));
                if (_Receiving)
                    SendHandshake();
                _Port.Timers[e.Handle].Enabled = true;
            }
            else if (e.Handle == _CommTimer)
            {
                // This handler does not re-arm the comm timer. A timeout in the CancelTransfer
                // state ends the transfer; in any other state a NAK is sent to prompt a resend,
                // and the timer starts again only when a later byte is processed.
                if (_Receiving)
                {
                    Port.Log.AddDebugEntry(new DebugLogRecord("Receive timeout", DebugLogType.Protocol, DebugLogSubType.Timeout, 0));
                    if (_ReceiveState == XModemReceiveState.CancelTransfer)
                        _ReceiveState = XModemReceiveState.None;
                    else
                        SendNak();
                }
                else
                {
                    Port.Log.AddDebugEntry(new DebugLogRecord("Transmit timeout", DebugLogType.Protocol, DebugLogSubType.Timeout, 0));
                    if (_TransmitState == XModemTransmitState.CancelTransfer)
                        _TransmitState = XModemTransmitState.None;
                    else
                        SendNak();
                }
            }
        }
        #endregion
		#region Event Handling Methods
        protected virtual void OnProgress(ProgressEventArgs e)
        {
            if (Progress != null)
                Progress(this, e);
        }

        protected virtual void OnError(ErrorEventArgs e)
        {
            if (Error != null)
                Error(this, e);
        }

        protected virtual void OnComplete(CompleteEventArgs e)
        {
            if (Complete != null)
                Complete(this, e);
        }

        protected virtual void OnAllowFileDownload(AllowFileDownloadEventArgs e)
        {
            if (AllowFileDownload != null)
                AllowFileDownload(this, e);
        }

        protected virtual void OnGetFilenameToDownload(GetFilenameToDownloadEventArgs e)
        {
            if (GetFilenameToDownload != null)
                GetFilenameToDownload(this, e);
        }

        public virtual void OnTransmitNextFile(TransmitNextFileEventArgs e)
        {
            if (TransmitNextFile != null)
                TransmitNextFile(this, e);
        }

        protected virtual void OnNoFiles(EventArgs e)
        {
            if (NoFiles != null)
                NoFiles(this, e);
        }

        public virtual void OnFileDownloaded(FileDownloadedEventArgs e)
        {
            if (FileDownloaded != null)
                FileDownloaded(this, e);
        }
		#endregion
		#region IFileTransferProtocol Implementation
        /// <summary>
        /// True while the flag is set or either state machine is active, so Cancel and Abort still
        /// act during the window before FinishTransfer clears the flag.
        /// </summary>
        public bool InProgress
        {
            get
            {
                if (_InProgress || _ReceiveState != XModemReceiveState.None ||
                    _TransmitState != XModemTransmitState.None)
                    return true;
                return false;
            }
            // Setting false aborts the transfer; setting true does nothing.
            set
            {
                if (value == false)
                    Abort();
            }
        }
        /// <summary>
        /// Refused when a transfer is already flagged or no port is set. It clears any previous
        /// stream so GetTransmitFile asks for a new source, flags the transfer and starts the
        /// worker. It returns before the transfer begins; the outcome arrives through Complete.
        /// </summary>
        public bool Transmit()
        {
            if (_InProgress || _Port == null)
                return false;
            _TransferStream = null;
            _InProgress = true;
            _Receiving = false;
            CreateTransmitThread();
            return true;
        }
        /// <summary>
        /// Receive counterpart of Transmit; clearing the stream makes GetReceiveFile ask the
        /// AllowFileDownload handler for a destination.
        /// </summary>
        public bool Receive()
        {
            if (_InProgress || _Port == null)
                return false;
            _TransferStream = null;
            _InProgress = true;
            _Receiving = true;
            CreateReceiveThread();
            return true;
        }
        #endregion
		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion
		#region XModemDataBlock Class
        /// <summary>
        /// Holds one frame: while sending, the payload and the framed bytes built from it; while
        /// receiving, the raw bytes collected so far and the payload taken from them once checked.
        /// </summary>
        internal class XModemDataBlock
        {
            private byte[] _Data;
            private uint _actualDataLength;
            private byte _BlockNumber;
            private uint _BlockSize = BLOCKSIZE_128;
            private short _CRC;
            /// <summary>
            /// Raw frame as sent or received, including header, block number, complement and
            /// checksum or CRC.
            /// </summary>
            private byte[] _FullBlock;
            /// <summary>
            /// Number of raw bytes collected so far for the current frame.
            /// </summary>
            private uint _BlockPosition;
            private uint _OverheadSize;
            private ProtocolError _LastError;

            public XModemDataBlock()
            {
            }
            public uint ActualDataLength
            {
                get { return _actualDataLength; }
                set { _actualDataLength = value; }
            }
            public byte[] Data
            {
                get { return _Data; }
                set { _Data = value; }
            }
            public byte BlockNumber
            {
                get { return _BlockNumber; }
                set { _BlockNumber = value; }
            }
            public uint BlockSize
            {
                get { return _BlockSize; }
                set { _BlockSize = value; }
            }
            public byte[] FullBlock
            {
                get { return _FullBlock; }
                set { _FullBlock = value; }
            }
            /// <summary>
            /// An SOH frame in a CRC mode is complete after 1 + 1 + 1 + 128 + 2 = 133 bytes, and in
            /// checksum mode after 132.
            /// </summary>
            public bool HaveCompleteBlock
            {
                get
                {
                    return (_BlockPosition >= _BlockSize + _OverheadSize);
                }
            }
            public ProtocolError LastError
            {
                get { return _LastError; }
                set { _LastError = value; }
            }
            public uint Position
            {
                get
                {
                    return _BlockPosition;
                }
            }
            public void AddCharacterToDataBlock(char c)
            {
                if (_BlockPosition < _FullBlock.Length)
                    _FullBlock[_BlockPosition++] = (byte)c;
            }
            /// <summary>
            /// Bytes beyond the frame buffer are dropped, so extra bytes after a complete frame
            /// cannot overrun it.
            /// </summary>
            public void AddCharacterToDataBlock(byte c)
            {
                if (_BlockPosition < _FullBlock.Length)
                    _FullBlock[_BlockPosition++] = c;
            }
            public static short CalculateCRC(byte[] Data, uint Len)
            {
                return CalculateCRC(Data, 0, Len);
            }
            /// <summary>
            /// CRC-16 with polynomial 0x1021, starting from zero and taking each byte high bit
            /// first, as XModem-CRC uses. For the single byte 0x01 the register starts at 0x0100
            /// and reaches 0x8000 after seven shifts; the eighth shift drops the top bit and XORs
            /// in 0x1021, giving 0x1021.
            /// </summary>
            public static short CalculateCRC(byte[] Data, uint index, uint Len)
            {
                short crc = 0;
                for (uint i = index; i < (index + Len); i++)
                {
                    // The shift binds tighter than the XOR, so the byte moves into the high eight
                    // bits before it is combined.
                    crc = (short)(crc ^ Data[i] << 8);
                    for (int j = 0; j < 8; j++)
                    {
                        if ((crc & 0x8000) != 0)
                        {
                            crc = (short)((crc << 1) ^ 0x1021);
                        }
                        else
                        {
                            crc = (short)(crc << 1);
                        }
                    }
                }
                // The result is a short, so CRCs with the top bit set come back negative. Callers
                // split it into bytes with masks, and the sign does not change those two bytes.
                return (short)(crc & 0xFFFF);
            }
            public static short CalculateCRC(byte[] Data)
            {
                return CalculateCRC(Data, (uint)Data.Length);
            }
            /// <summary>
            /// Computes the CRC over the whole Data array and keeps it in _CRC.
            /// </summary>
            public short CalculateCRC()
            {
                _CRC = CalculateCRC(_Data);
                return _CRC;
            }
            /// <summary>
            /// Builds the complete frame into a new array and keeps it as FullBlock for
            /// ResendThisBlock. Bytes beyond ActualDataLength become EOF. For example, block 2 with
            /// BlockSize 128 and 72 real bytes in CRC mode gives SOH, 2, 253, the 72 bytes, 56 EOF
            /// bytes, then CRC high and low: 133 bytes. Data must hold at least ActualDataLength
            /// bytes.
            /// </summary>
            public byte[] FormatTransmitDataBlock(XModemMode Mode, byte BlockNumber,
                byte[] Data)
            {
                uint OverheadBytes = GetOverheadSize(Mode);
                byte[] BlockData = new byte[(int)(BlockSize + OverheadBytes)];
                byte cs = 0;
                // The header byte follows BlockSize, so SendNextBlock's drop to 128 for a short
                // last block also turns it into an SOH frame.
                BlockData[0] = (BlockSize > BLOCKSIZE_128) ? CpmControlCodes.STX : CpmControlCodes.SOH;
                BlockData[1] = BlockNumber;
                // The complement lets the receiver check the number: block 1 is followed by 254,
                // and block 255 by 0.
                BlockData[2] = (byte)(255 - BlockNumber);
                int i;
                for (i = 0; i < BlockSize; i++)
                {
                    if (i < _actualDataLength)
                    {
                        BlockData[3 + i] = Data[i];
                        cs += Data[i];
                    }
                    else
                    {
                        BlockData[3 + i] = CpmControlCodes.EOF;
                        cs += CpmControlCodes.EOF;
                    }
                }
                // The checksum and the CRC both cover the padding as well as the real data,
                // matching the receiver, which checks the full payload.
                short CRC = Mode != XModemMode.XModem ? CalculateCRC(BlockData,
                    3, BlockSize) : (short)0;
                if (Mode == XModemMode.XModem)
                {
                    BlockData[BlockSize + OverheadBytes - 1] = cs;
                }
                else
                {
                    BlockData[BlockSize + OverheadBytes - 2] = (byte)((CRC & 0xFF00) >> 8);
                    BlockData[BlockSize + OverheadBytes - 1] = (byte)(CRC & 0xFF);
                }
                _FullBlock = BlockData;
                return BlockData;
            }
            public byte[] FormatTransmitDataBlock(XModemMode Mode)
            {
                return FormatTransmitDataBlock(Mode, _BlockNumber, _Data);
            }
            public byte[] FormatTransmitDataBlock(XModemMode Mode, byte BlockNum)
            {
                return FormatTransmitDataBlock(Mode, BlockNum, _Data);
            }
            /// <summary>
            /// Checks a received frame in a fixed order. The header byte sets the payload size,
            /// whatever BlockSize says. The block number must match its complement, and then the
            /// checksum or CRC over the payload must match the trailing bytes. On success Data
            /// holds a new copy of the payload; on failure Data stays null and LastError names the
            /// first check that failed.
            /// </summary>
            public bool IsValidDataBlock(XModemMode Mode, byte BlockNum, byte[] BlockData)
            {
                Data = null;
                _LastError = ProtocolError.None;
                uint DataBlockSize = 0;
                uint OverheadBytes = GetOverheadSize(Mode);
                if (BlockData[0] == CpmControlCodes.SOH)
                    DataBlockSize = BLOCKSIZE_128;
                else if (BlockData[0] == CpmControlCodes.STX)
                    DataBlockSize = BLOCKSIZE_1024;
                else
                {
                    LastError = ProtocolError.MissingSoh;
                    return false;
                }
                // For block 3 the next byte must be 252; a frame carrying 3 and 253 fails here
                // with BadBlockNumber.
                if (BlockData[1] != (byte)(255 - BlockData[2]))
                {
                    LastError = ProtocolError.BadBlockNumber;
                    return false;
                }
                // Stored before the checksum test, so BlockNumber reflects the frame even if it is
                // rejected. The receive code compares it with the expected number only for valid
                // blocks.
                BlockNumber = BlockData[1];
                byte[] ActualData = new byte[DataBlockSize];
                byte cs = 0;
                for (int i = 0; i < DataBlockSize; i++)
                {
                    ActualData[i] = BlockData[3 + i];
                    cs += ActualData[i];
                }
                // Checksum mode compares the byte sum, kept to its low eight bits, with the single
                // trailing byte. The CRC modes compare the high byte and then the low byte of the
                // CRC over the payload.
                if (Mode == XModemMode.XModem)
                {
                    if (cs != BlockData[DataBlockSize + OverheadBytes - 1])
                    {
                        LastError = ProtocolError.BadCrc;
                        return false;
                    }
                }
                else
                {
                    short CRC = CalculateCRC(ActualData, DataBlockSize);
                    if ((byte)((CRC & 0xFF00) >> 8) != BlockData[DataBlockSize + OverheadBytes - 2])
                    {
                        LastError = ProtocolError.BadCrc;
                        return false;
                    }
                    if ((byte)(CRC & 0xFF) != BlockData[DataBlockSize + OverheadBytes - 1])
                    {
                        LastError = ProtocolError.BadCrc;
                        return false;
                    }
                }
                Data = ActualData;
                return true;
            }
            public bool IsValidDataBlock(XModemMode Mode, byte[] ReceivedData)
            {
                return IsValidDataBlock(Mode, _BlockNumber, ReceivedData);
            }
            public bool IsValidDataBlock(XModemMode Mode)
            {
                return IsValidDataBlock(Mode, _BlockNumber, _FullBlock);
            }
            /// <summary>
            /// Resets the block for a new frame. ActualDataLength defaults to the full size, so
            /// received blocks count as full; SendNextBlock overwrites it with the bytes actually
            /// read.
            /// </summary>
            public void StartNewBlock(uint newBlockSize, uint overhead)
            {
                _actualDataLength = _BlockSize = newBlockSize;
                _Data = new byte[newBlockSize];
                // The buffer always has room for five overhead bytes, so one layout fits both
                // frame types. HaveCompleteBlock uses the overhead passed in, so in checksum mode
                // the last slot stays unused.
                _FullBlock = new byte[newBlockSize + OVERHEAD_YMODEM];
                _BlockPosition = 0;               
                _OverheadSize = overhead;
            }
        }
		#endregion
		#region ExecutionStates
        /// <summary>
        /// None is idle and ends ReceiveThread's wait. CancelDetected holds a first CAN, and
        /// CancelTransfer is set by Cancel to end the transfer on the next byte or timeout.
        /// </summary>
        public enum XModemReceiveState
        {
            None,
            WaitForBlock,
            CollectBlock,
            EndOfTransfer,
            CancelDetected,
            CancelTransfer
        }
        /// <summary>
        /// None is idle and ends TransmitThread's wait. The two GMode states cover streaming:
        /// blocks going out without replies, then waiting for the ACK to the final EOT.
        /// </summary>
        public enum XModemTransmitState
        {
            None,
            WaitForHandshake,
            WaitForBlockReply,
            FinishTransfer,
            CancelDetected,
            CancelTransfer,
            GModeDataSend,
            GModeWaitForAck
        }

        #endregion
	}
}
