/*
 * Runs XMODEM file transfers in checksum, CRC and 1K-block modes, plus a 'G' mode that streams
 * frames without per-block replies, as a byte-driven state machine over an IPort. Transmit or
 * Receive marks a transfer in progress and starts a worker thread. That thread subscribes to the
 * port's data, open/close and timer events, obtains a stream (normally through an event) and sends
 * or awaits the handshake. It then spins until the receive or transmit state returns to None. Each
 * incoming byte goes through PortDataAvail into ProcessReceiveChar or ProcessTransmitchar, which
 * build and check frames with the nested XModemDataBlock, reply and rearm the port timers, and
 * FinishTransfer then unsubscribes, removes the timers, raises Complete and closes the stream.
 */
using System;
using System.IO;
using System.Threading;
using System.Globalization;
using DraraTix.TransPort.Platform;

namespace DraraTix.TransPort
{
	/// <summary>
	/// All per-transfer state lives in instance fields shared by the worker thread, the port's
	/// event callbacks and the GMode sender thread; one instance runs one transfer at a time,
	/// because Transmit and Receive refuse to start while _InProgress is set.
	/// </summary>
	internal class XModem : IFileTransferProtocol, IDisposable
	{
		#region Constants
		/// <summary>
		/// Payload sizes: a frame whose first byte is 0x01 carries 128 bytes, and one whose first
		/// byte is 0x02 carries 1024.
		/// </summary>
		public const uint BLOCKSIZE_128 = 128;
		public const uint BLOCKSIZE_1024 = 1024;
		/// <summary>
		/// Framing bytes around the payload: three header bytes (type, block number, its
		/// complement) plus a one-byte checksum make 4, and with a two-byte CRC they make 5, so a
		/// 128-byte CRC frame is 133 bytes long.
		/// </summary>
		public const uint OVERHEAD_XMODEM = 4;
		public const uint OVERHEAD_YMODEM = 5;
		#endregion

		#region Inner Classes
		/// <summary>
		/// Builds outgoing frames and accumulates and validates incoming ones; FullBlock holds the
		/// raw frame, Data the payload, and Position counts how many raw bytes have been collected
		/// so far.
		/// </summary>
		internal class XModemDataBlock
		{
			private byte[] _Data = null;
			/// <summary>
			/// Number of real payload bytes; FormatTransmitDataBlock pads every byte past this
			/// count up to BlockSize.
			/// </summary>
			private uint _actualDataLength = 0;
			private byte _BlockNumber = 0;
			private short _CRC = 0;
			private uint _BlockSize = 128;
			private byte[] _FullBlock = null;
			private uint _BlockPosition = 0;
			private uint _OverheadSize = 0;
			private ProtocolError _LastError = ProtocolError.None;

			public uint ActualDataLength
			{
				get { return _actualDataLength;	}
				set { _actualDataLength = value; }
			}

			public byte[] Data
			{
				get { return _Data;	}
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
			/// True once header, payload and trailer have all arrived, e.g. a 1K CRC frame
			/// completes at 1024 + 5 = 1029 bytes, counting the leading type byte stored in
			/// WaitForBlock.
			/// </summary>
			public bool HaveCompleteBlock
			{
				get 
				{
					return _BlockPosition >= (_BlockSize + _OverheadSize);
				}
			}

			public ProtocolError LastError
			{
				get { return _LastError; }
				set { _LastError = value; }
			}

			public uint Position
			{
				get { return _BlockPosition; }
			}

			/// <summary>
			/// Bytes past the end of FullBlock are dropped instead of throwing, so a frame never
			/// grows beyond what StartNewBlock allocated.
			/// </summary>
			public void AddCharacterToDataBlock(char c)
			{
				if(_BlockPosition < _FullBlock.Length)
					_FullBlock[_BlockPosition++] = (byte)c;
			}

			public void AddCharacterToDataBlock(byte c)
			{
				if(_BlockPosition < _FullBlock.Length)
					_FullBlock[_BlockPosition++] = c;
			}

			public static short CalculateCRC(byte[] Data, uint Len)
			{
				return CalculateCRC(Data, 0, Len);
			}

			/// <summary>
			/// CRC-16 with polynomial 0x1021, zero start value, most significant bit first, over
			/// Len bytes starting at index; each byte is XORed into the high byte, then eight shift
			/// steps fold in the polynomial whenever the top bit was set.
			/// </summary>
			public static short CalculateCRC(byte[] Data, uint index, uint Len)
			{
				short wCRC = 0;

				for(uint i = index; i < index + Len; i++)
				{
					wCRC = (short)(wCRC ^ (Data[i] << 8));

					for(int j = 0; j < 8; j++)
					{
						if( (wCRC & 0x8000) != 0)
							wCRC = (short)((wCRC << 1) ^ 0x1021);
						else wCRC = (short)(wCRC << 1);
					}
				}

				// The result is the 16-bit CRC held in a signed short; callers split it with (crc
				// & 0xff00) >> 8 and crc & 0xff, which still yields the right bytes for a negative
				// value, e.g. (short)0xABCD gives 0xAB and 0xCD.
				return (short)(wCRC & 0xffff);
			}

			public static short CalculateCRC(byte[] Data)
			{
				return CalculateCRC(Data, (uint)Data.Length);
			}

			/// <summary>
			/// Covers the whole Data array rather than ActualDataLength bytes, and caches the
			/// result in _CRC.
			/// </summary>
			public short CalculateCRC()
			{
				_CRC = CalculateCRC(_Data);
				return _CRC;
			}
			
			/// <summary>
			/// Produces a complete frame in the layout IsValidDataBlock expects and stores it in
			/// FullBlock so ResendThisBlock can repeat it; Data must hold at least the smaller of
			/// ActualDataLength and BlockSize bytes.
			/// </summary>
			public byte[] FormatTransmitDataBlock(XModemMode Mode, byte BlockNumber, byte[] Data)
			{
				uint OverheadSize = XModem.GetOverheadSize(Mode);
				byte[] Block = new byte[BlockSize + OverheadSize];
				byte checksum = 0;

				// The type byte follows the instance BlockSize, so when SendNextBlock shrinks a
				// short last block to 128 the header also becomes 0x01.
				Block[0] = (BlockSize > BLOCKSIZE_128 ? (byte)0x02 : (byte)0x01);
				Block[1] = BlockNumber;
				// Complement of the block number, e.g. block 1 gives 0xFE; the receiver rejects a
				// frame unless byte 1 equals 0xFF minus byte 2.
				Block[2] = (byte)(0xff - BlockNumber);

				int i;
				for(i = 0; i < BlockSize; i++)
				{
					// Bytes beyond the real data are filled with 0x1a, and the padding also counts
					// toward the checksum and CRC, so the receiver's check over the full payload
					// matches.
					if(i < _actualDataLength)
					{
						Block[3 + i] = Data[i];
						// The byte sum wraps modulo 256, e.g. 0x80 + 0x90 leaves 0x10.
						checksum += Data[i];
					}
					else
					{
						Block[3 + i] = 0x1a;
						checksum += 0x1a;
					}
				}

				// The CRC covers only the payload at offsets 3 up to 3 + BlockSize, never the
				// header bytes.
				short crc = (Mode == XModemMode.XModem ? (short)0 : XModemDataBlock.CalculateCRC(Block, 3, BlockSize));

				if(Mode == XModemMode.XModem)
					Block[BlockSize + OverheadSize - 1] = checksum;
				else
				{
					// CRC goes high byte first into the last two positions, e.g. offsets 131 and
					// 132 of a 133-byte frame.
					Block[BlockSize + OverheadSize - 2] = (byte)((crc & 0xff00) >> 8);
					Block[BlockSize + OverheadSize - 1] = (byte)(crc & 0xff);
				}

				_FullBlock = Block;
				return Block;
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
			/// Checks the type byte, then the block number complement, then the checksum or CRC,
			/// setting LastError to the first failure; Data is cleared on entry and set to the
			/// copied payload only when every check passes. BlockNumber is taken from the frame
			/// itself, and the caller compares it with the expected number.
			/// </summary>
			public bool IsValidDataBlock(XModemMode Mode, byte BlockNum, byte[] BlockData)
			{
				Data = null;
				_LastError = ProtocolError.None;
				uint BlockSize = 0;
				uint OverheadSize = XModem.GetOverheadSize(Mode);

				// The payload length comes from this first byte, not from the BlockSize property,
				// so each received frame decides its own size.
				if(BlockData[0] == 0x01)
					BlockSize = BLOCKSIZE_128;
				else if(BlockData[0] == 0x02)
					BlockSize = BLOCKSIZE_1024;
				else
				{
					LastError = ProtocolError.MissingSoh;
					return false;
				}

				// Example: block 3 arrives as 0x03, 0xFC; 0xFF - 0xFC is 0x03, so the pair passes.
				if(BlockData[1] != (0xff - BlockData[2]))
				{
					LastError = ProtocolError.BadBlockNumber;
					return false;
				}

				BlockNumber = BlockData[1];

				byte[] ActualData = new byte[BlockSize];
				byte checksum = 0;
				for(int i = 0; i < BlockSize; i++)
				{
					ActualData[i] = BlockData[3 + i];
					checksum += ActualData[i];
				}

				// In checksum mode the trailer is one byte at BlockSize + 3, e.g. offset 131 for a
				// 128-byte frame.
				if(Mode == XModemMode.XModem)
				{
					if(checksum != BlockData[BlockSize + OverheadSize - 1])
					{
						LastError = ProtocolError.BadCrc;
						return false;
					}
				}
				else
				{
					short crc = XModemDataBlock.CalculateCRC(ActualData, BlockSize);
					if(BlockData[BlockSize + OverheadSize - 2] != ((crc & 0xff00) >> 8))
					{
						LastError = ProtocolError.BadCrc;
						return false;
					}

					if(BlockData[BlockSize + OverheadSize - 1] != (crc & 0xff))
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
			/// Resets the block for a new frame of the given payload size. FullBlock is always
			/// sized for the five-byte overhead, which fits either trailer; the overhead argument
			/// only sets where HaveCompleteBlock considers the frame done.
			/// </summary>
			public void StartNewBlock(uint newBlockSize, uint overhead)
			{
				_actualDataLength = newBlockSize;
				_BlockSize = newBlockSize;
				_Data = new byte[newBlockSize];
				_FullBlock = new byte[newBlockSize + OVERHEAD_YMODEM];
				_BlockPosition = 0;
				_OverheadSize = overhead;
			}
		}
		#endregion

		#region Enums
		/// <summary>
		/// WaitForBlock expects a frame start, EOT or CAN; CollectBlock gathers frame bytes;
		/// CancelDetected has seen one CAN and waits for a second; CancelTransfer follows a local
		/// Cancel. ReceiveThread's wait loop ends when the state returns to None.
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
		/// None ends TransmitThread's wait loop; the two GMode states apply when the receiver's
		/// handshake was 'G' and frames are streamed without per-block replies.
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
			GModeWaitForAck,
		}
		#endregion

		#region Events
		public event ProgressEventHandler Progress;
		public event ErrorEventHandler Error;
		public event CompleteEventHandler Complete;
		public event AllowFileDownloadEventHandler AllowFileDownload;
		public event GetFilenameToDownloadEventHandler GetFilenameToDownload;
		public event FileDownloadedEventHandler FileDownloaded;
		public event TransmitNextFileEventHandler TransmitNextFile;
		public event NoFilesEventHandler NoFiles;
		#endregion

		#region Private Fields
		/// <summary>
		/// Written by the port callbacks and by the worker thread, whose wait loop exits as soon as
		/// this returns to None.
		/// </summary>
		private XModemReceiveState _ReceiveState = XModemReceiveState.None;
		private XModemTransmitState _TransmitState = XModemTransmitState.None; 
		private bool _Receiving = false;
		private bool _InProgress = false;
		/// <summary>
		/// Worker thread running TransmitThread or ReceiveThread for the current transfer.
		/// </summary>
		private Thread TransferThread = null;
		private XModemMode _Mode = XModemMode.XModem;
		private IPort _Port;
		private Stream _TransferStream = null;
		private XModemDataBlock _DataBlock = new XModemDataBlock();
		private DataAvailEventHandler PortDataAvailHandler = null;
		private PortOpenCloseEventHandler PortOpenCloseHandler = null;
		private TimerExpiredEventHandler TimerExpiredHandler = null;
		private Thread TransmitDataThread = null;
		/// <summary>
		/// Next block number to send, or the number expected next when receiving; it starts at 1
		/// and, being a byte, wraps from 255 to 0.
		/// </summary>
		private byte BlockNumber = 1;
		/// <summary>
		/// Set when the stream returned less than a full block, so the next ACK sends EOT instead
		/// of reading again.
		/// </summary>
		private bool LastBlockRead = false;
		private bool _Sending1KBlocks = false;
		/// <summary>
		/// Handles returned by Port.Timers.Add in InitializeTransfer, used to enable, disable and
		/// finally remove the two timers.
		/// </summary>
		private int _HandshakeTimer = 0;
		private int _CommTimer = 0;
		/// <summary>
		/// Timeouts in seconds, turned into TimeSpans when the timers are created, so a change
		/// takes effect on the next transfer.
		/// </summary>
		private int _HandshakeTimeout = 10;
		private int _CommTimeout = 10;
		private string _Filename = "";
		private ProtocolError LastError = ProtocolError.None;
		/// <summary>
		/// Counts every error in the transfer, not only consecutive ones; SetError compares it with
		/// _MaxErrors, and the transmit side also uses it to fall back from 1K blocks.
		/// </summary>
		private int NumErrors = 0;
		private DateTime StartTime = DateTime.Now;
		private int _MaxErrors = 20;
		private bool _GMode = false;
		private string _ReceiveFile = "";
		/// <summary>
		/// Makes FinishTransfer report an error in Complete; set by Cancel and by SetError when the
		/// error limit is passed.
		/// </summary>
		private bool TransferFailed = false;
		/// <summary>
		/// When set, GetTransmitFile and GetReceiveFile raise no events and leave the stream as it
		/// is.
		/// </summary>
		private bool _SupressEvents = false;
		#endregion

		#region Constructors
		public XModem()
		{
			// The delegates are kept in fields so InitializeTransfer and FinishTransfer add and
			// remove the very same handlers.
			PortDataAvailHandler = new DataAvailEventHandler(PortDataAvail);			
			PortOpenCloseHandler = new PortOpenCloseEventHandler(PortOpenClose);			
			TimerExpiredHandler = new TimerExpiredEventHandler(TimerExpired);
		}
		#endregion

		#region Static Methods
		/// <summary>
		/// Four bytes of overhead for plain checksum mode; every other mode, CRC and 1K included,
		/// uses five.
		/// </summary>
		public static uint GetOverheadSize(XModemMode mode)
		{
			if(mode == XModemMode.XModem)
				return OVERHEAD_XMODEM;

			return OVERHEAD_YMODEM;
		}
		#endregion

		#region Public Properties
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

		public int HandshakeTimeout
		{
			get { return _HandshakeTimeout; }
			set { _HandshakeTimeout = value; }
		}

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

		public int MaxErrors
		{
			get { return _MaxErrors; }
			set	{ _MaxErrors = value; }
		}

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

		#region Protected Methods
		protected virtual void HandleEOTReceived()
		{
			// there is a difference when EOT is first received or ACKed when you are doing YMODEM over XMODEM
			// Child classes will need to over ride this behavior for YMODEM to work over XMODEM
			SendAck();
		}

		/// <summary>
		/// Records the error and reports progress even for ProtocolError.None. Cancelling and
		/// raising Error happen only when NoAbort is false, the error is real, MaxErrors is
		/// positive and the count has passed it: with the default limit of 20 the 21st error
		/// cancels, and a limit of zero or less never does.
		/// </summary>
		protected void SetError(ProtocolError Error, TransferState State, bool NoAbort)
		{
			LastError = Error;
			if(Error != ProtocolError.None)
				NumErrors++;

			DoProgress(State);

			if(!NoAbort && NumErrors > MaxErrors && Error != ProtocolError.None && MaxErrors > 0)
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
		/// Reports -1 as the length and 0 as the position while no stream is open.
		/// </summary>
		protected void DoProgress(TransferState State)
		{
			int Length = -1;
			int Position = 0;
			if(_TransferStream != null)
			{
				Length = (int)_TransferStream.Length;
				Position = (int)_TransferStream.Position;
			}

			ProgressEventArgs e = new ProgressEventArgs(Position, Length, NumErrors, LastError, StartTime, State);
			OnProgress(e);
		}

		protected void SendAck()
		{
			Port.Log.AddDebugEntry(new DebugLogRecord("Sending ACK", DebugLogType.Protocol, DebugLogSubType.Status, 0));
			_Port.Put((byte)ASCII.ACK);
		}

		protected void SendNak()
		{
			Port.Log.AddDebugEntry(new DebugLogRecord("Sending NAK", DebugLogType.Protocol, DebugLogSubType.Status, 0));
			_Port.Put((byte)ASCII.NAK);
		}

		protected void SendEot()
		{
			Port.Log.AddDebugEntry(new DebugLogRecord("Sending EOT", DebugLogType.Protocol, DebugLogSubType.Status, 0));
			_Port.Put((byte)ASCII.EOT);
		}

		/// <summary>
		/// Sends three CAN bytes followed by three BS bytes; the peer's CancelDetected state needs
		/// two CAN bytes in a row to accept the cancel.
		/// </summary>
		protected void SendCancel()
		{
			Port.Log.AddDebugEntry(new DebugLogRecord("Sending Cancel", DebugLogType.Protocol, DebugLogSubType.Status, 0));
			_Port.Put(new byte[]{(byte)ASCII.CAN, (byte)ASCII.CAN, (byte)ASCII.CAN, (byte)ASCII.BS, (byte)ASCII.BS, (byte)ASCII.BS});
		}

		protected void SendHandshake()
		{
			Port.Log.AddDebugEntry(new DebugLogRecord("Sending handshake", DebugLogType.Protocol, DebugLogSubType.Status, 0));

			// GMode overrides the configured mode and always asks with 'G'.
			if(_GMode)
			{
				Port.Put('G');
				return;
			}

			// CRC check is asked for by sending a 'C' continuously.
			// If an 'A' is sent after this starts then XMODEM mode is used
			switch(_Mode)
			{
				case XModemMode.XModem:
					Port.Put((byte)ASCII.NAK);
					break;
				case XModemMode.XModem1K:
				case XModemMode.XModemCrc:
					Port.Put((byte)ASCII.C);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Reads the next chunk of the stream and sends it as one frame, arming the comm timer for
		/// the reply. An empty read sends EOT, closes the stream and moves to FinishTransfer
		/// without a frame, which is what happens when the stream length is an exact multiple of
		/// the block size.
		/// </summary>
		protected void SendNextBlock()
		{
			uint BlockSize = (uint)(_Sending1KBlocks ? 1024 : 128);

			// Reinitialises the block buffers; FormatTransmitDataBlock later replaces FullBlock
			// with a frame sized for the mode, so the overhead passed here does not shape the
			// outgoing frame.
			_DataBlock.StartNewBlock(BlockSize, XModem.OVERHEAD_XMODEM);
			_DataBlock.Data = new byte[BlockSize];
			int BytesRead = _TransferStream.Read(_DataBlock.Data, 0, (int)BlockSize);
			if(BytesRead == 0)
			{
				SendEot();
				TransferStream.Close();
				TransferStream = null;
				_TransmitState = XModemTransmitState.FinishTransfer;
				_Port.Timers[_CommTimer].Enabled = true;
				return;
			}
			else if(BytesRead < BlockSize)
			{
				// A short read marks the last block. In 1K mode a remainder under 128 bytes goes
				// out as a 128-byte frame, e.g. 100 bytes plus 28 pad bytes, while 300 bytes stay
				// in a 1024-byte frame with 724 pad bytes.
				if(BlockSize > BLOCKSIZE_128 && BytesRead < BLOCKSIZE_128)
					BlockSize = BLOCKSIZE_128;
				LastBlockRead = true;
			}

			Port.Log.AddDebugEntry(new DebugLogRecord("Sending block " + BlockNumber.ToString(), DebugLogType.Protocol, DebugLogSubType.Status, 0));
			_DataBlock.BlockSize = BlockSize;
			_DataBlock.ActualDataLength = (uint)BytesRead;
			_DataBlock.FormatTransmitDataBlock(_Mode, BlockNumber);
			Port.Put(_DataBlock.FullBlock);
			_Port.Timers[_CommTimer].Enabled = true;
			// Incremented after sending, so a fallback that resends this same data must step it
			// back first.
			BlockNumber++;
		}

		/// <summary>
		/// Repeats the exact bytes of the last formatted frame without touching the stream.
		/// </summary>
		protected void ResendThisBlock()
		{
			Port.Put(_DataBlock.FullBlock);
		}

		/// <summary>
		/// Returns the single byte a receiver sends to request the configured mode: NAK for
		/// checksum, C for CRC and 1K.
		/// </summary>
		protected byte[] FormatHandshake()
		{
			byte[] Result = new byte[1];
			switch(_Mode)
			{
				case XModemMode.XModem:
					Result[0] = (byte)ASCII.NAK;
					break;
				case XModemMode.XModem1K:
				case XModemMode.XModemCrc:
					Result[0] = (byte)ASCII.C;
					break;
				default:
					break;
			}

			return Result;
		}

		/// <summary>
		/// Sets Mode and GMode from a receiver's handshake byte; any other byte returns false and
		/// leaves both unchanged.
		/// </summary>
		protected bool ValidateHandshake(byte[] Handshake)
		{
			switch(Handshake[0])
			{
				case (byte)ASCII.NAK:
					_Mode = XModemMode.XModem;
					GMode = false;
					break;
				case (byte)ASCII.C:
					_Mode = XModemMode.XModemCrc;
					GMode = false;
					break;
				case (byte)'G':
					_Mode = XModemMode.XModem1K;
					GMode = true;
					break;
				default:
					return false;
			}

			return true;
		}

		protected bool IsValidHandshake(byte handshake)
		{
			if(handshake == (byte)ASCII.NAK
				|| handshake == (byte)ASCII.C
				|| handshake == (byte)'G')
				return true;

			return false;
		}

		protected bool AllBlocksSent()
		{
			return false;
		}

		/// <summary>
		/// Writes the whole payload, so the 0x1a padding of the last frame reaches the stream as
		/// well.
		/// </summary>
		protected void ProcessDataBlock(XModemDataBlock block)
		{
			_TransferStream.Write(block.Data, 0, (int)block.BlockSize);
		}

		/// <summary>
		/// Moves the active direction into its CancelTransfer state and arms the comm timer; that
		/// state ends when the next byte arrives or the comm timer expires, and only then does the
		/// worker thread finish. Nothing happens if no transfer is in progress.
		/// </summary>
		public void Cancel()
		{
			if(!InProgress)
				return;

			Port.Log.AddDebugEntry(new DebugLogRecord("Cancelling transfer", DebugLogType.Protocol, DebugLogSubType.Cancel, 0));
			TransferFailed = true;

			if(_Receiving)
			{
				_ReceiveState = XModemReceiveState.CancelTransfer;
				SendCancel();
				_Port.Timers[_CommTimer].Enabled = true;
			}
			else
			{
				_TransmitState = XModemTransmitState.CancelTransfer;
				SendCancel();
				_Port.Timers[_CommTimer].Enabled = true;
			}
		}

		/// <summary>
		/// Sends the cancel sequence and forces both states to None so the worker thread's loop
		/// exits, then blocks until FinishTransfer clears _InProgress; that clearing runs on the
		/// worker thread, so calling Abort on that thread would never return.
		/// </summary>
		public void Abort()
		{
			if(!InProgress)
				return;

			Port.Log.AddDebugEntry(new DebugLogRecord("Aborting transfer", DebugLogType.Protocol, DebugLogSubType.Cancel, 0));
			if(_Port != null)
				SendCancel();
			_ReceiveState = XModemReceiveState.None;
			_TransmitState = XModemTransmitState.None;
			while(InProgress)
				Thread.Sleep(10);
		}

		/// <summary>
		/// Asks the handler what to send unless a stream is already set or events are suppressed;
		/// the handler either names a file, opened read-only with read sharing, or hands over its
		/// own stream.
		/// </summary>
		protected void GetTransmitFile()
		{
			if(_SupressEvents)
				return;

			if(_TransferStream != null)
				return;

			TransmitNextFileEventArgs e = new TransmitNextFileEventArgs(_Filename, true);
			OnTransmitNextFile(e);
			if(!e.TransferFromStream)
			{
				Port.Log.AddDebugEntry(new DebugLogRecord("Transmitting " + e.SourceFilename, DebugLogType.Protocol, DebugLogSubType.Status, 0));
				_TransferStream = new FileStream(e.SourceFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			else
			{
				Port.Log.AddDebugEntry(new DebugLogRecord("Transmitting from file", DebugLogType.Protocol, DebugLogSubType.Status, 0));
				TransferStream = e.TransferStream;
			}
		}

		/// <summary>
		/// Offers the handler the target name plus the size and last write time of any existing
		/// file. Skip cancels before the handshake, so ReceiveThread then sends none; otherwise the
		/// handler may supply a stream, or a destination that is opened for append or created, with
		/// missing directories made first.
		/// </summary>
		protected void GetReceiveFile()
		{
			// Set before the early return, so EOT handling has a name to report even when no event
			// is raised.
			ReceiveFile = Filename;
			if(_TransferStream != null || _SupressEvents)
				return;

			int ExistingFileSize = 0;
			DateTime ExistingFileLastModificationTime = DateTime.MinValue;
			bool Exists = false;
 
			if(File.Exists(_Filename))
			{
				Exists = true;
				FileInfo i = new FileInfo(_Filename);
				ExistingFileSize = (int)i.Length;
				ExistingFileLastModificationTime = i.LastWriteTime;
			}

			AllowFileDownloadEventArgs e = new AllowFileDownloadEventArgs(_Filename, _Filename, 0, ExistingFileSize, DateTime.MinValue, ExistingFileLastModificationTime, Exists, false, false, false);
			OnAllowFileDownload(e);

			if(e.Skip)
			{
				Port.Log.AddDebugEntry(new DebugLogRecord("Skipping file", DebugLogType.Protocol, DebugLogSubType.Status, 0));
				Cancel();
				return;
			}

			ReceiveFile = e.DestFilename;

			if(e.TransferToStream)
			{
				Port.Log.AddDebugEntry(new DebugLogRecord("Receiving to stream", DebugLogType.Protocol, DebugLogSubType.Status, 0));
				_TransferStream = e.TransferStream;
				return;
			}
			
			string Path = System.IO.Path.GetDirectoryName(ReceiveFile);
			if(Path != null && Path.Length > 0 && !Directory.Exists(Path))
				System.IO.Directory.CreateDirectory(Path);	

			Port.Log.AddDebugEntry(new DebugLogRecord("Receiving to " + ReceiveFile, DebugLogType.Protocol, DebugLogSubType.Status, 0));
			_TransferStream = new FileStream(ReceiveFile, (e.Append ? System.IO.FileMode.Append : System.IO.FileMode.Create), System.IO.FileAccess.Write, System.IO.FileShare.Read);
		}

		/// <summary>
		/// Receive state machine, fed one byte at a time by PortDataAvail; each frame starts in
		/// WaitForBlock and returns there once checked. Every frame gets an ACK or NAK except in
		/// GMode, where good frames get no reply and any error cancels.
		/// </summary>
		protected virtual void ProcessReceiveChar(byte c)
		{
			switch(_ReceiveState)
			{
				case XModemReceiveState.WaitForBlock:
					if(c == (byte)ASCII.STX || c == (byte)ASCII.SOH)
					{
						// A frame start stops the handshake timer, which ends the periodic
						// handshake retries once the sender answers.
						_Port.Timers[_HandshakeTimer].Enabled = false;
						Port.Log.AddDebugEntry(new DebugLogRecord("XModem Block Start Found", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						// SOH selects a 128-byte payload and STX a 1024-byte one; the type byte
						// itself becomes byte 0 of the frame.
						_DataBlock.StartNewBlock(c == (byte)ASCII.SOH ? BLOCKSIZE_128 : BLOCKSIZE_1024, XModem.GetOverheadSize(Mode));
						_DataBlock.AddCharacterToDataBlock(c);
						Port.Log.AddDebugEntry(new DebugLogRecord("XModem BlockSize: " + _DataBlock.BlockSize.ToString(CultureInfo.InvariantCulture), DebugLogType.Protocol, DebugLogSubType.Status, 0));
						DoProgress(TransferState.ReceivingData);
						_ReceiveState = XModemReceiveState.CollectBlock;
						_Port.Timers[_CommTimer].Enabled = true;
					}
					else if(c == (byte)ASCII.EOT)
					{
						_Port.Timers[_HandshakeTimer].Enabled = false;
						Port.Log.AddDebugEntry(new DebugLogRecord("XModem EOT Found", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						DoProgress(TransferState.CleaningUp);
						PreOnFileDownloaded();
						FileDownloadedEventArgs evtArgs = new FileDownloadedEventArgs(TransferStream, ReceiveFile, (int)TransferStream.Position);
						OnFileDownloaded(evtArgs);
						// The FileDownloaded handler may close the port, which sets the state to
						// None through PortOpenClose; in that case the stream is left for
						// FinishTransfer and no ACK is sent.
						if(_ReceiveState != XModemReceiveState.None)
						{
							FinishFileDownload();
							HandleEOTReceived();
							// None ends ReceiveThread's wait loop, which then runs FinishTransfer.
							_ReceiveState = XModemReceiveState.None;
							_Port.Timers[_CommTimer].Enabled = true;
						}
						else
							Port.Log.AddDebugEntry(new DebugLogRecord("Port closed during FileDownloaded event", DebugLogType.Protocol, DebugLogSubType.Status, 0));
					}
					else if(c == (byte)ASCII.CAN)
					{
						_Port.Timers[_HandshakeTimer].Enabled = false;
						Port.Log.AddDebugEntry(new DebugLogRecord("XModem Cancel 1 Found", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						DoProgress(TransferState.Cancelling);
						_ReceiveState = XModemReceiveState.CancelDetected;
						_Port.Timers[_CommTimer].Enabled = true;
					}
					break;
				case XModemReceiveState.CollectBlock:
					_DataBlock.AddCharacterToDataBlock(c);
					if(_DataBlock.HaveCompleteBlock)						// received complete block
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("XModem Complete Block Found", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						if(_DataBlock.IsValidDataBlock(_Mode))				// Block is valid
						{
							Port.Log.AddDebugEntry(new DebugLogRecord("Good Block", DebugLogType.Protocol, DebugLogSubType.Status, 0));
							// Only the expected number is written to the stream; a repeat of the
							// previous block is acknowledged again but not written, so each block
							// lands in the file once.
							if(_DataBlock.BlockNumber == BlockNumber)		// Block number is as we expect
							{
								Port.Log.AddDebugEntry(new DebugLogRecord("Good block number", DebugLogType.Protocol, DebugLogSubType.Status, 0));
								BlockNumber++;
								if(!_GMode)
									SendAck();
								ProcessDataBlock(_DataBlock);		// Add data to the file stream
								_Port.Timers[_CommTimer].Enabled = true;
							}
							else if(_DataBlock.BlockNumber == (BlockNumber - 1))	// Resent last block
							{
								Port.Log.AddDebugEntry(new DebugLogRecord("Duplicate block number", DebugLogType.Protocol, DebugLogSubType.Status, 0));
								if(!_GMode)
									SendAck();
								_Port.Timers[_CommTimer].Enabled = true;
							}
							else													// Bad block number
							{
								// Any other block number NAKs the frame and counts as an error,
								// and in GMode cancels the transfer.
								Port.Log.AddDebugEntry(new DebugLogRecord("Bad block number", DebugLogType.Protocol, DebugLogSubType.Error, 0));
								SendNak();
								SetError(ProtocolError.BadBlockNumber, TransferState.ReceivingData);
								if(_GMode)
									Cancel();
								_Port.Timers[_CommTimer].Enabled = true;
							}
						}
						else																// Bad block
						{
							Port.Log.AddDebugEntry(new DebugLogRecord("Bad Block", DebugLogType.Protocol, DebugLogSubType.Error, 0));
							SendNak();
							// The block's LastError tells which check failed, such as MissingSoh,
							// BadBlockNumber or BadCrc.
							SetError(_DataBlock.LastError, TransferState.ReceivingData);
							if(_GMode)
								Cancel();
						}

						DoProgress(TransferState.ReceivingData);				// Fire progress event
						// Back to WaitForBlock whatever the outcome, so the next type byte, EOT or
						// CAN starts the next step.
						_ReceiveState = XModemReceiveState.WaitForBlock;
					}
					break;
				// Any byte in this state is answered with ACK and ends the receive loop.
				case XModemReceiveState.EndOfTransfer:
					Port.Log.AddDebugEntry(new DebugLogRecord("XModem Transfer Complete", DebugLogType.Protocol, DebugLogSubType.Status, 0));
					SendAck();
					DoProgress(TransferState.CleaningUp);
					_ReceiveState = XModemReceiveState.None;
					_Port.Timers[_CommTimer].Enabled = true;
					break;
				case XModemReceiveState.CancelDetected:
					if(c == (byte)ASCII.CAN)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("XModem Cancel 2 found", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						// Two CAN bytes in a row end the transfer; Cancel moves the state to
						// CancelTransfer, so None must be set after it for the wait loop to exit.
						SetError(ProtocolError.Cancelled, TransferState.SendingData);
						Cancel();
						_ReceiveState = XModemReceiveState.None;
					}
					else
					{
						// A single CAN followed by another byte is not taken as a cancel: that
						// byte is dropped, the sender is NAKed and a new frame is awaited.
						Port.Log.AddDebugEntry(new DebugLogRecord("XModem Erroneous Cancel", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						SendNak();
						_ReceiveState = XModemReceiveState.WaitForBlock;
						SetError(ProtocolError.BadCrc, TransferState.ReceivingData);
						_Port.Timers[_CommTimer].Enabled = true;
					}
					break;
				case XModemReceiveState.CancelTransfer:
					// The first byte after a local Cancel sends the cancel sequence again and
					// closes the state; as above, None must come after the Cancel call.
					Port.Log.AddDebugEntry(new DebugLogRecord("XModem Cancelling Transfer", DebugLogType.Protocol, DebugLogSubType.Status, 0));
					SendCancel();
					SetError(ProtocolError.Cancelled, TransferState.ReceivingData);
					Cancel();
					_ReceiveState = XModemReceiveState.None;
					break;
			}
		}

		/// <summary>
		/// Transmit state machine, fed one byte at a time by PortDataAvail. The handshake byte
		/// chooses between stop-and-wait, where each ACK triggers the next frame, and GMode, where
		/// a separate thread streams all frames; the frame format still follows the configured
		/// Mode, since only _GMode is taken from the handshake here.
		/// </summary>
		protected virtual void ProcessTransmitchar(byte c)
		{
			switch(_TransmitState)
			{
				case XModemTransmitState.WaitForHandshake:
					if(IsValidHandshake(c))
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Received handshake", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						_Port.Timers[_HandshakeTimer].Enabled = false;

						if(c == (byte)'G')
							_GMode = true;
						else
							_GMode = false;

						if(GMode)
						{
							Port.Log.AddDebugEntry(new DebugLogRecord("GMode", DebugLogType.Protocol, DebugLogSubType.Status, 0));
							_TransmitState = XModemTransmitState.GModeDataSend;
							// From here TransmitDataThread does the sending, and this callback
							// only watches for a NAK or the final ACK.
							StartTransmitDataThread();
						}
						else
						{
							SendNextBlock();
							_TransmitState = XModemTransmitState.WaitForBlockReply;
						}

						DoProgress(TransferState.WaitingForHandshake);
						_Port.Timers[_CommTimer].Enabled = true;
					}
					break;
				case XModemTransmitState.WaitForBlockReply:
					if(c == (byte)ASCII.ACK)
					{
						// The last frame has been acknowledged, so EOT follows and FinishTransfer
						// waits for the ACK to it.
						if(LastBlockRead)
						{
							Port.Log.AddDebugEntry(new DebugLogRecord("Last block sent", DebugLogType.Protocol, DebugLogSubType.Status, 0));
							SendEot();
							TransferStream.Close();
							TransferStream = null;
							_TransmitState = XModemTransmitState.FinishTransfer;
						}
						else
							SendNextBlock();

						DoProgress(TransferState.ReceivingData);
						_Port.Timers[_CommTimer].Enabled = true;
					}
					else if(c == (byte)ASCII.CAN)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Cancel 1 received", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						_TransmitState = XModemTransmitState.CancelDetected;
						_Port.Timers[_CommTimer].Enabled = true;
					}
					else if(c == (byte)ASCII.NAK)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Block transmission error. Resending", DebugLogType.Protocol, DebugLogSubType.Error, 0));
						// The resend goes before SetError, which may cancel the transfer. When this NAK
						// brings the drop to 128-byte blocks below, only that drop sends the data again.
						if(!(NumErrors >= 5 && _Sending1KBlocks))
							ResendThisBlock();
						SetError(ProtocolError.BadCrc, TransferState.SendingData);
						// Example: with 1K blocks and five errors already counted, this NAK makes
						// six; the stream is rewound by the bytes just sent and BlockNumber
						// stepped back, so the same data goes out again in 128-byte frames
						// starting under the same block number.
						if(NumErrors > 5 && _Sending1KBlocks)
						{
							Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Error, 0, "Difficulties in sending 1k blocks, changing to 128 bytes");
							_Sending1KBlocks = false;
							_TransferStream.Position -= _DataBlock.ActualDataLength;
							BlockNumber--;
							SendNextBlock();
						}
						DoProgress(TransferState.SendingData);
						_Port.Timers[_CommTimer].Enabled = true;
					}
					break;
				// Any reply other than ACK makes EOT go out again; an ACK sets None and ends
				// TransmitThread's wait loop.
				case XModemTransmitState.FinishTransfer:
					DoProgress(TransferState.CleaningUp);
					Port.Log.AddDebugEntry(new DebugLogRecord("Ending transfer", DebugLogType.Protocol, DebugLogSubType.Status, 0));
					if(c != (byte)ASCII.ACK)
					{
						SendEot();
						_Port.Timers[_CommTimer].Enabled = true;
					}
					else
						_TransmitState = XModemTransmitState.None;
					break;
				// As on the receive side, two CAN bytes end the transfer, while a lone CAN
				// followed by another byte resends the current frame and counts a BadData error.
				case XModemTransmitState.CancelDetected:
					if(c == (byte)ASCII.CAN)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Cancel 2 received", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						SetError(ProtocolError.Cancelled, TransferState.SendingData);
						Cancel();
						_TransmitState = XModemTransmitState.None;
					}
					else
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Erroneous cancel received", DebugLogType.Protocol, DebugLogSubType.Error, 0));
						ResendThisBlock();
						_TransmitState = XModemTransmitState.WaitForBlockReply;
						SetError(ProtocolError.BadData, TransferState.SendingData);
						_Port.Timers[_CommTimer].Enabled = true;
					}
					break;
				case XModemTransmitState.CancelTransfer:
					Port.Log.AddDebugEntry(new DebugLogRecord("Cancelling transmit", DebugLogType.Protocol, DebugLogSubType.Status, 0));
					SendCancel();
					SetError(ProtocolError.Cancelled, TransferState.Cancelling);
					Cancel();
					_TransmitState = XModemTransmitState.None;
					break;
				// Replies are not awaited while streaming, but a NAK at any point cancels the
				// whole transfer.
				case XModemTransmitState.GModeDataSend:
					if(c == (byte)ASCII.NAK)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("GMode block NAK", DebugLogType.Protocol, DebugLogSubType.Error, 0));
						Cancel();
					}
					break;
				case XModemTransmitState.GModeWaitForAck:
					if(c == (byte)ASCII.ACK)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("GMode transmit successful", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						_TransmitState = XModemTransmitState.None;
					}
					else if(c == (byte)ASCII.NAK)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("GMode transmit failed", DebugLogType.Protocol, DebugLogSubType.Error, 0));
						Cancel();
					}
					break;
			}
		}

		/// <summary>
		/// Runs on its own thread in GMode and sends frames back to back until the stream position
		/// reaches its length, then sends EOT.
		/// </summary>
		protected void TransmitData()
		{
			Port.Log.AddDebugEntry(new DebugLogRecord("Transmitting data using GMode", DebugLogType.Protocol, DebugLogSubType.Status, 0));
			while(TransferStream.Position < TransferStream.Length)
			{
				SendNextBlock();
			}

			// The state changes before EOT goes out so that the receiver's ACK to it is handled in
			// GModeWaitForAck, since GModeDataSend ignores ACK.
			_TransmitState = XModemTransmitState.GModeWaitForAck;
			SendEot();
			Port.Log.AddDebugEntry(new DebugLogRecord("GMode data transmission complete", DebugLogType.Protocol, DebugLogSubType.Status, 0));
		}

		protected void StartTransmitDataThread()
		{
			TransmitDataThread = new Thread(new ThreadStart(TransmitData));
			Threading.SetupThread(TransmitDataThread, "XModem GMode Sender");
			TransmitDataThread.Start();
			System.Threading.Thread.Sleep(1);
		}

		/// <summary>
		/// Resets the per-transfer counters; 1K frames are used only when Mode is XModem1K.
		/// </summary>
		protected void QuickInitXModem()
		{
			TransferFailed = false;
			BlockNumber = 1;
			LastError = ProtocolError.None;
			NumErrors = 0;
			StartTime = DateTime.Now;
			_Sending1KBlocks = _Mode == XModemMode.XModem1K;
			LastBlockRead = false;
			LastError = ProtocolError.None;
		}

		/// <summary>
		/// The port events are subscribed before any handshake or frame is sent, then both timers
		/// are created and their handles stored for later enabling and removal.
		/// </summary>
		protected virtual void InitializeTransfer()
		{
			Port.DataAvail += PortDataAvailHandler;
			Port.PortOpenClose += PortOpenCloseHandler;
			Port.TimerExpired += TimerExpiredHandler;
			QuickInitXModem();
			
			HandshakeTimer = _Port.Timers.Add(new TimerTrigger(TimeSpan.FromSeconds(_HandshakeTimeout), false, false));
			CommTimer = _Port.Timers.Add(new TimerTrigger(TimeSpan.FromSeconds(_CommTimeout), false, false));
		}

		protected virtual void FinishFileDownload()
		{
			if(TransferStream != null)
			{
				TransferStream.Close();
				TransferStream = null;
			}
		}

		/// <summary>
		/// Undoes InitializeTransfer and reports the outcome, with a failed transfer that recorded
		/// no error reported as Cancelled. Complete is raised before the stream is closed and
		/// before _InProgress is cleared, so Abort's wait ends only after the handler returns.
		/// </summary>
		protected virtual void FinishTransfer()
		{
			Port.DataAvail -= PortDataAvailHandler;
			Port.PortOpenClose -= PortOpenCloseHandler;
			Port.TimerExpired -= TimerExpiredHandler;
			_Port.Timers.Remove(HandshakeTimer);
			_Port.Timers.Remove(CommTimer);
			if(TransferFailed && LastError == ProtocolError.None)
				LastError = ProtocolError.Cancelled;
			CompleteEventArgs e = new CompleteEventArgs(TransferFailed ? LastError : ProtocolError.None);
			OnComplete(e);
			if(_TransferStream != null)
				_TransferStream.Close();
			_InProgress = false;
		}

		/// <summary>
		/// Hook called just before FileDownloaded is raised, while the receive stream is still
		/// open.
		/// </summary>
		protected virtual void PreOnFileDownloaded()
		{}

		/// <summary>
		/// Runs for the whole transmit on the worker thread; the state machine advances in port
		/// callbacks, this loop only yields until the state is None, and the finally block always
		/// runs FinishTransfer.
		/// </summary>
		protected virtual void TransmitThread()
		{
			Port.Log.AddDebugEntry(new DebugLogRecord("XModem: Transmit start", DebugLogType.Protocol, DebugLogSubType.Start, 0));
			InitializeTransfer();
			
			try
			{
				GetTransmitFile();
				_Port.Timers[HandshakeTimer].Enabled = true;
				_TransmitState = XModemTransmitState.WaitForHandshake;
				while(_TransmitState != XModemTransmitState.None)
					Thread.Sleep(0);
			}
			finally
			{
				FinishTransfer();
				Port.Log.AddDebugEntry(new DebugLogRecord("XModem: Transmit end", DebugLogType.Protocol, DebugLogSubType.End, 0));
			}
		}

		/// <summary>
		/// Mirrors TransmitThread for receiving; if GetReceiveFile already cancelled, no handshake
		/// is sent and the loop waits for the cancel to resolve, at the latest when the comm timer
		/// expires.
		/// </summary>
		protected virtual void ReceiveThread()
		{
			Port.Log.AddDebugEntry(new DebugLogRecord("XModem: Receive start", DebugLogType.Protocol, DebugLogSubType.Start, 0));
			InitializeTransfer();

			try
			{
				GetReceiveFile();
				if(_ReceiveState != XModemReceiveState.CancelTransfer)
				{
					SendHandshake();
					_Port.Timers[_HandshakeTimer].Enabled = true;
					_ReceiveState = XModemReceiveState.WaitForBlock;
				}
				while(_ReceiveState != XModemReceiveState.None)
					Thread.Sleep(0);
			}
			finally
			{
				FinishTransfer();
				Port.Log.AddDebugEntry(new DebugLogRecord("XModem: Receive end", DebugLogType.Protocol, DebugLogSubType.End, 0));
			}
		}

		protected void CreateTransmitThread()
		{			 
			TransferThread = new Thread(new ThreadStart(TransmitThread));
			Threading.SetupThread(TransferThread, "XModem Transmit");
			TransferThread.Start();
			System.Threading.Thread.Sleep(1);
		}

		protected void CreateReceiveThread()
		{			 
			TransferThread = new Thread(new ThreadStart(ReceiveThread));
			Threading.SetupThread(TransferThread, "XModem Receive");
			TransferThread.Start();
			System.Threading.Thread.Sleep(1);
		}
		#endregion

		#region Event Handlers
		/// <summary>
		/// Feeds each received byte, in arrival order, to the state machine for the current
		/// direction.
		/// </summary>
		protected void PortDataAvail(object sender, DataAvailEventArgs e)
		{
			byte[] Data = e.Data();
			for(int i = 0; i < Data.Length; i++)
			{
				if(_Receiving)
					ProcessReceiveChar(Data[i]);
				else
					ProcessTransmitchar(Data[i]);
			}
		}

		/// <summary>
		/// A port closing mid-transfer forces both states to None, so the worker thread's loop
		/// exits and FinishTransfer runs.
		/// </summary>
		protected virtual void PortOpenClose(object sender, PortOpenCloseEventArgs e)
		{
			if(!e.Open)
			{
				if(_InProgress)
				{
					Port.Log.AddDebugEntry(new DebugLogRecord("Port closed", DebugLogType.Protocol, DebugLogSubType.Verbose, 0));
					_TransmitState = XModemTransmitState.None;
					_ReceiveState = XModemReceiveState.None;
				}
			}
		}

		/// <summary>
		/// Every expiry first disables its timer. The handshake timer is always re-armed, and a
		/// receiver re-sends its handshake each period until a frame starts; the comm timer is
		/// re-armed only by the state machines, and on expiry either completes a pending cancel or
		/// sends NAK.
		/// </summary>
		protected virtual void TimerExpired(object sender, TimerExpiredEventArgs e)
		{
			_Port.Timers[e.Handle].Enabled = false;
			if(e.Handle == HandshakeTimer)
			{
				Port.Log.AddDebugEntry(new DebugLogRecord("Handshake Timeout", DebugLogType.Protocol, DebugLogSubType.Timeout, 0));
				if(_Receiving)
					SendHandshake();
				_Port.Timers[e.Handle].Enabled = true;
			}
			else if(e.Handle == CommTimer)
			{
				if(_Receiving)
				{
					Port.Log.AddDebugEntry(new DebugLogRecord("Receive timeout", DebugLogType.Protocol, DebugLogSubType.Timeout, 0));
					if(_ReceiveState == XModemReceiveState.CancelTransfer)
						_ReceiveState = XModemReceiveState.None;
					else
						SendNak();
				}
				else
				{
					Port.Log.AddDebugEntry(new DebugLogRecord("Transmit timeout", DebugLogType.Protocol, DebugLogSubType.Timeout, 0));
					if(_TransmitState == XModemTransmitState.CancelTransfer)
						_TransmitState = XModemTransmitState.None;
					else
						SendNak();
				}
			}
		}
		#endregion

		#region Event Invocators
		protected virtual void OnProgress(ProgressEventArgs e)
		{
			if(Progress != null)
				Progress(this, e);
		}

		protected virtual void OnError(ErrorEventArgs e)
		{
			if(Error != null)
				Error(this, e);
		}

		protected virtual void OnComplete(CompleteEventArgs e)
		{
			if(Complete != null)
				Complete(this, e);
		}

		protected virtual void OnAllowFileDownload(AllowFileDownloadEventArgs e)
		{
			if(AllowFileDownload != null)
				AllowFileDownload(this, e);
		}

		protected virtual void OnGetFilenameToDownload(GetFilenameToDownloadEventArgs e)
		{
			if(GetFilenameToDownload != null)
				GetFilenameToDownload(this, e);
		}

		public virtual void OnTransmitNextFile(TransmitNextFileEventArgs e)
		{
			if(TransmitNextFile != null)
				TransmitNextFile(this, e);
		}

		protected virtual void OnNoFiles(EventArgs e)
		{
			if(NoFiles != null)
				NoFiles(this, e);
		}

		public virtual void OnFileDownloaded(FileDownloadedEventArgs e)
		{
			if(FileDownloaded != null)
				FileDownloaded(this, e);
		}
		#endregion

		#region IFileTransferProtocol Members
		/// <summary>
		/// True while the worker thread has not finished or either state machine is active;
		/// assigning false aborts the transfer, and assigning true does nothing.
		/// </summary>
		public bool InProgress
		{
			get
			{
				if(_InProgress || _ReceiveState != XModemReceiveState.None || _TransmitState != XModemTransmitState.None)
					return true;

				return false;
			}
			set
			{
				if(value == false)
					Abort();
			}
		}

		/// <summary>
		/// Returns false without starting when a transfer is running or no port is set; otherwise
		/// clears the stream, marks the transfer in progress and starts the worker thread,
		/// returning before any data moves.
		/// </summary>
		public bool Transmit()
		{
			if(_InProgress || _Port == null)
				return false;

			_TransferStream = null;
			_InProgress = true;
			_Receiving = false;
			CreateTransmitThread();

			return true;
		}

		/// <summary>
		/// Same as Transmit, except that setting _Receiving routes incoming bytes to
		/// ProcessReceiveChar.
		/// </summary>
		public bool Receive()
		{
			if(_InProgress || _Port == null)
				return false;

			_TransferStream = null;
			_InProgress = true;
			_Receiving = true;
			CreateReceiveThread();

			return true;
		}

		public void Dispose()
		{
		}

		#endregion
	}
}
