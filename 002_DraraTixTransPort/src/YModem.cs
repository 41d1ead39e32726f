/*
 * Runs YModem batch file transfers on top of the XModem engine it inherits, over a shared port. A
 * sending thread or a receiving thread starts the exchange, sets the YModem state and then blocks
 * on an AutoResetEvent. Incoming bytes then drive two state machines: one handles block zero,
 * which carries each file's name, length and date, and the other hands data blocks to the base
 * XModem logic. Each file ends with a double EOT before the next block zero. Setting either YModem
 * state to None signals the event, and that is what lets the waiting thread finish and clean up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Threading;

namespace DraraTix.TransPort
{
	internal partial class YModem : XModem
	{
#region Private Variables
		private YModemMode _YMode = YModemMode.YModem;
		private YModemReceiveState _YReceiveState = YModemReceiveState.None;
		private YModemTransmitState _YTransmitState = YModemTransmitState.None;
		private string _AlternateReceiveDir = "";
		private bool _StripPathsOnReceive = true;
		private bool _StripPathsOnTransmit = true;
#endregion

#region Variables
		/// <summary>
		/// Length announced in the last block zero; zero means no length was given, so the
		/// downloaded stream is not trimmed.
		/// </summary>
		private long ReceiveFileLen = 0;
		private DateTime ReceiveFileDate = DateTime.MinValue;
		private string[] FileList = null;
		private int FileNumber = 0;
		/// <summary>
		/// Records whether the last block zero took a name from FileList, so a NAK can step
		/// FileNumber back and resend the same file.
		/// </summary>
		private bool BlockZeroFromList = false;
		/// <summary>
		/// True when the receiver's handshake byte asked for CRC; otherwise block zero is sent with
		/// a one-byte checksum.
		/// </summary>
		private bool UseCRC = true;
		private string TransmitFilename = "";
		/// <summary>
		/// Handle of the end-of-batch timer that InitializeTransfer registers on the port.
		/// </summary>
		private int YModemEndTimer = 0;
		/// <summary>
		/// Seconds the end-of-batch timer waits for the next block zero or EOT.
		/// </summary>
		private int _YModemEndTimeout = 60;

		/// <summary>
		/// Signalled when either YModem state becomes None; the transfer thread blocks on it.
		/// </summary>
		private AutoResetEvent YModemTransferDoneEvent = null;
		#endregion
#region Enums

		/// <summary>
		/// Field order of a block zero as SendFileNameBlock writes it: name, then length, then
		/// date.
		/// </summary>
		public enum BlockZeroParseState
		{
            GetFilename,
            GetLength,
            GetDate,
            None
        };

		public enum YModemReceiveState
		{
			None,
			WaitForBlockZeroStart,
			CollectBlockZero,
			InXModemReceive,
			WaitForSecondEOT,
			CancelDetected
		};

		public enum YModemTransmitState
		{
			None,
			WaitForHandshake,
			WaitForBlockZeroAck,
			InXModemTransmit,
			CancelDetected
		};
		#endregion

#region Constructors
		public YModem()
		{
			SuppressEvents = true;
			YModemTransferDoneEvent = new AutoResetEvent(false);
		}
		#endregion

#region Properties

		public YModemMode YMode
		{
			get { return _YMode; }
			set { _YMode = value; }
		}

		public string AlternateReceiveDir
		{
			get { return (_AlternateReceiveDir); }
			set { _AlternateReceiveDir = value; }
		}

		private YModemReceiveState YReceiveState
		{
			get { return (_YReceiveState); }
			set {
				_YReceiveState = value;
				// Setting None signals the done event, which releases the thread blocked in
				// TransmitThread or ReceiveThread.
				Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.State, "_YReceiveState={0}", _YReceiveState);
				if (_YReceiveState == YModemReceiveState.None)
				{
					YModemTransferDoneEvent.Set();
				}
			}
		}

		public bool StripPathsOnReceive
		{
			get { return (_StripPathsOnReceive); }
			set { _StripPathsOnReceive = value; }
		}
		public bool StripPathsOnTransmit
		{
			get { return (_StripPathsOnTransmit); }
			set { _StripPathsOnTransmit = value; }
		}

		private YModemTransmitState YTransmitState
		{
			get { return (_YTransmitState); }
			set {
				_YTransmitState = value;
				Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.State, "_YTransmitState={0}", _YTransmitState);
				if (_YTransmitState == YModemTransmitState.None)
				{
					YModemTransferDoneEvent.Set();
				}
			}
		}


		public int YModemEndTimeout
		{
			get { return _YModemEndTimeout; }
			set { _YModemEndTimeout = value; }
		}

#endregion

#region Methods

		private void ClearBlock(uint blockSize)
		{
			// Starts a fresh block of the given data size, using the overhead size for the current
			// Mode.
			DataBlock.StartNewBlock(blockSize, GetOverheadSize(Mode));
		}

		public string FixReceiveFilename(string Filename)
		{
			return (Filename.Replace("/", "\\"));
		}

		public string FixTransmitFilename(string Filename)
		{
			// Used when paths are kept on transmit, e.g. "dir\my file.txt" becomes
			// "dir/my_file.txt".
			return (Filename.Replace("\\", "/").Replace(" ", "_"));
		}

		protected override void HandleEOTReceived()
		{
			// While a file's data is still being received, the first EOT is NAKed so the sender
			// repeats it.
			if (YReceiveState == YModemReceiveState.InXModemReceive)
			{
				SendNak();
			}
			else
			{
				// The second EOT is ACKed, and the receiver goes back to asking for the next block
				// zero. The end timer limits how long it waits before the batch is treated as
				// finished.
				SendAck();
				YReceiveState = YModemReceiveState.WaitForBlockZeroStart;
				SendHandshake();
				Port.Timers[HandshakeTimer].Enabled = true;
				Port.Timers[YModemEndTimer].Enabled = true;
			}
		}

		protected void SendFileNameBlock(string Filename, int FileLen, DateTime FileDate)
		{
			string BytePlus;
			byte[] byteBlock = new Byte[XModemDataBlock.XModem1KBlockSize];
			byte chkSum;
			Int16 crc;
			int i;
			int j = 0;
			string flLenStr;
			// Either drops the directory part entirely or keeps it with sender-side separators and
			// spaces rewritten.
			Filename = StripPathsOnTransmit ? Path.GetFileName(Filename) : FixTransmitFilename(Filename);
			// Copies the name one char per byte, keeping only the low byte of each char, and stops
			// at 1023 bytes so the NUL terminator still fits.
			for (i = 0; (i < Filename.Length) && (j < (XModemDataBlock.XModem1KBlockSize - 1)); i++) byteBlock[j++] = (byte)Filename[i];
			byteBlock[j++] = (Byte)'\0';
			// Length and date are sent only when the length is nonzero. The date is an octal
			// string appended after a space, as in "1234 <octal date>".
			flLenStr = FileLen != 0 ? FileLen.ToString(CultureInfo.InvariantCulture) : string.Empty;
			if (flLenStr.Length > 0)
			{
				BytePlus = Misc.DateTimeToOctalString(FileDate);
				if (BytePlus.Length > 0)
				{
					flLenStr += (" " + BytePlus);
				}
			}
			// The length/date text is written only if it fits with the name in the 1K buffer;
			// otherwise block zero carries just the name.
			if ((flLenStr.Length + j) < XModemDataBlock.XModem1KBlockSize - 2)
				for (i = 0; i < flLenStr.Length; i++) byteBlock[j++] = (byte)flLenStr[i];
			chkSum = 0;
			crc = 0;
			// A short header picks the 128-byte SOH block. For example, "a.bin" plus its NUL gives
			// j = 6, and "1234 " plus the date stays well under 126, so SOH is used. Longer
			// content uses a 1K STX block.
			if (j < XModemDataBlock.XModemBlockSize - 2)
			{
				// send 128 byte block
				Port.Put(XModemDataBlock.Soh);
				// Block number 0 followed by its ones' complement 255.
				Port.Put((byte)(0));
				Port.Put((byte)(255));
				Port.Put(byteBlock, 0, XModemDataBlock.XModemBlockSize);
				for (i = 0; i < XModemDataBlock.XModemBlockSize; i++) chkSum += byteBlock[i];
				crc = XModemDataBlock.CalculateCRC(byteBlock, XModemDataBlock.XModemBlockSize);
				if (UseCRC)
				{
					// The CRC is sent high byte first.
					Port.Put((byte)((crc & 0xFF00) >> 8));
					Port.Put((byte)(crc & 0xFF));
				}
				else
				{
					Port.Put(chkSum);
				}
			}
			else
			{
				// send 1024 byte block starting in STX
				Port.Put(XModemDataBlock.Stx);
				Port.Put((byte)(0));
				Port.Put((byte)(255));
				Port.Put(byteBlock, 0, XModemDataBlock.XModem1KBlockSize);
				for (i = 0; i < XModemDataBlock.XModem1KBlockSize; i++) chkSum += byteBlock[i];
				crc = XModemDataBlock.CalculateCRC(byteBlock, BLOCKSIZE_1024);
				if (UseCRC)
				{
					Port.Put((byte)((crc & 0xFF00) >> 8));
					Port.Put((byte)(crc & 0xFF));
				}
				else
				{
					Port.Put(chkSum);
				}
			}
		}

		protected override void FinishFileDownload()
		{
			ReceiveFileLen = 0;
			base.FinishFileDownload();
		}

		protected override void PreOnFileDownloaded()
		{
			// Trims the received stream to the announced length, so padding in the last data block
			// does not end up in the file.
			if (ReceiveFileLen!=0)
				TransferStream.SetLength(ReceiveFileLen);
		}

		protected bool GetTransmitFile(string Filename)
		{
			// A stream that is already open is kept and reused instead of asking for a new file.
			if (TransferStream!=null)
			{
				Port.Log.AddDebugEntry( "GetTransmitFile: TransferStream is not null, returning.");
				return true;
			}
			// Asks the application for the next source. The second argument is true when no name
			// came from the file list.
			TransmitNextFileEventArgs e = new TransmitNextFileEventArgs(Filename, Filename.Length == 0);
			OnTransmitNextFile( e);
			if (e.NoMoreFiles)
			{
				Port.Log.AddDebugEntry( new DebugLogRecord("No more files", DebugLogType.Protocol, DebugLogSubType.Status, 0));
				// An empty block zero (name of NUL bytes) tells the receiver the batch is over.
				// Both state machines are then ended, which releases the transmit thread.
				SendFileNameBlock( "", 0, DateTime.MinValue);
				TransmitState = XModemTransmitState.FinishTransfer;
				YTransmitState = YModemTransmitState.None;
				return (false);
			}
			TransmitFilename = e.SourceFilename;
			if (!e.TransferFromStream)
			{
				Port.Log.AddDebugEntry( new DebugLogRecord("Transmitting " + TransmitFilename, DebugLogType.Protocol, DebugLogSubType.Status, 0));
				// Opens the file read-only while still letting other readers share it.
				TransferStream = new FileStream( TransmitFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			else
			{
				Port.Log.AddDebugEntry( new DebugLogRecord("Transmitting from stream", DebugLogType.Protocol, DebugLogSubType.Status, 0));
				TransferStream = e.TransferStream;
			}
			return (true);
		}



		protected bool SendBlockZero()
		{
			int flLen = 0;
			DateTime flDate = DateTime.MinValue;
			TransmitFilename = "";
			BlockZeroFromList = false;
			// Once the list is exhausted, TransmitFilename stays empty, and the next source is
			// left to the TransmitNextFile handler.
			if (FileNumber<FileList.Length)
			{
				TransmitFilename = FileList[FileNumber];
				// Size and date are only read for paths that exist on disk. Otherwise length 0 is
				// sent, which also leaves the date out.
				if (File.Exists( TransmitFilename))
				{
					FileInfo fi = new FileInfo( TransmitFilename);
					flLen = (int)fi.Length;
					flDate = fi.LastWriteTime;
				}
				FileNumber++;
				BlockZeroFromList = true;
			}
			if ( GetTransmitFile( TransmitFilename))
			{
				SendFileNameBlock( TransmitFilename, flLen, flDate);
				return (true);
			}
			return (false);
		}



		protected override void PortOpenClose(object sender, PortOpenCloseEventArgs e)
		{
            base.PortOpenClose(sender, e);
			// A closed port ends both state machines, which signals the done event so a waiting
			// transfer thread can finish.
			if (e.Open == false)
			{
				YTransmitState = YModemTransmitState.None;
				YReceiveState = YModemReceiveState.None;
			}
		}


		protected override void ProcessReceiveChar(byte c)
		{
			switch (YReceiveState)
			{
				case YModemReceiveState.None:
					// ignore character
					break;
				case YModemReceiveState.WaitForBlockZeroStart:
					// SOH or STX starts block zero. Both timers stop, and the block size follows
					// the start byte: 128 for SOH, 1024 for STX.
					if ((c == XModemDataBlock.Soh) || (c == XModemDataBlock.Stx))
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("Received block start", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						Port.Timers[HandshakeTimer].Enabled = false;
						Port.Timers[YModemEndTimer].Enabled = false;
						ClearBlock((uint)((c == XModemDataBlock.Soh) ? 128 : 1024));
						DataBlock.AddCharacterToDataBlock(c);
						Mode = XModemMode.XModem1K;
						DoProgress(TransferState.ReceivingData);
						Port.Log.AddDebugEntry( new DebugLogRecord("Collecting filename block", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						YReceiveState = YModemReceiveState.CollectBlockZero;
						Port.Timers[CommTimer].Enabled = true;
					}
					else if (c == XModemDataBlock.Eot)
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("Received EOT", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						Port.Timers[HandshakeTimer].Enabled = false;
						DoProgress(TransferState.CleaningUp);
						YReceiveState = YModemReceiveState.None;
						Port.Timers[CommTimer].Enabled = true;
					}
					else if (c == XModemDataBlock.Can)
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("Received Cancel 1", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						Port.Timers[HandshakeTimer].Enabled = false;
						DoProgress(TransferState.Cancelling);
						YReceiveState = YModemReceiveState.CancelDetected;
						Port.Timers[CommTimer].Enabled = true;
					}
					else
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("Received unexpected character", DebugLogType.Protocol, DebugLogSubType.Error, 0));
						SendNak();
						SetError(ProtocolError.MissingSoh, TransferState.ReceivingData);
						DoProgress(TransferState.CleaningUp);
						Port.Timers[CommTimer].Enabled = true;
					}
					break;
				case YModemReceiveState.CollectBlockZero:
					DataBlock.AddCharacterToDataBlock(c);
					// After 50 bytes, if bytes 3 to 49 (past start byte, block number and
					// complement) are all zero, the block is taken as the empty end-of-batch
					// block. It is ACKed without waiting for the rest or checking its CRC.
					if (DataBlock.Position == 50)
					{
						bool isLast = true;
						for (int i = 3; i < 50 && isLast != false; i++)
						{
							if (DataBlock.FullBlock[i] != 0) isLast = false;
						}
						if (isLast)
						{
							Port.Log.AddDebugEntry( new DebugLogRecord("Last file", DebugLogType.Protocol, DebugLogSubType.Status, 0));
							SendAck();
							YReceiveState = YModemReceiveState.None;
						}
					}
					else if (DataBlock.HaveCompleteBlock)
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("Received block", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						if (DataBlock.IsValidDataBlock(Mode))
						{
							// Only block number 0 is accepted here; any other valid block is
							// NAKed, and the receiver waits again for a block zero start.
							if (DataBlock.BlockNumber == 0)
							{
								Port.Log.AddDebugEntry( new DebugLogRecord("File information block", DebugLogType.Protocol, DebugLogSubType.Status, 0));
								SendAck();
								// ProcessReceiveBlockZero parses the block; an empty ReceiveFile
								// afterwards is the null-pathname block that ends the batch.
								ProcessReceiveBlockZero(DataBlock);
								if (ReceiveFile.Length == 0)
								{
									Port.Log.AddDebugEntry( new DebugLogRecord("Null pathname block", DebugLogType.Protocol, DebugLogSubType.Status, 0));
									YReceiveState = YModemReceiveState.None;
								}
								else
								{
									// Resets the XModem layer for the new file. A fresh handshake
									// then asks the sender to start the data blocks.
									QuickInitXModem();
									YReceiveState = YModemReceiveState.InXModemReceive;
									Port.Log.AddDebugEntry( new DebugLogRecord("Starting XModem receive", DebugLogType.Protocol, DebugLogSubType.Status, 0));
									SendHandshake();
									ReceiveState = XModemReceiveState.WaitForBlock;
								}
								Port.Timers[CommTimer].Enabled = true;
							}
							else
							{
								Port.Log.AddDebugEntry( new DebugLogRecord("Did not receive file information block", DebugLogType.Protocol, DebugLogSubType.Error, 0));
								SendNak();
								SetError(ProtocolError.BadBlockNumber, TransferState.ReceivingData);
								YReceiveState = YModemReceiveState.WaitForBlockZeroStart;
								Port.Timers[CommTimer].Enabled = true;
							}
						}
						else // bad block
						{
							Port.Log.AddDebugEntry( new DebugLogRecord("Bad block", DebugLogType.Protocol, DebugLogSubType.Error, 0));
							SendNak();
							// At this point c is the last byte of the block, not the start byte,
							// so the new block size comes from the bad block's start byte.
							ClearBlock((uint)((DataBlock.FullBlock[0] == XModemDataBlock.Soh) ? 128 : 1024));
							SetError(DataBlock.LastError, TransferState.ReceivingData);
							Port.Timers[CommTimer].Enabled = true;
						}
						DoProgress(TransferState.ReceivingData);
					}
					break;
				case YModemReceiveState.InXModemReceive:
					base.ProcessReceiveChar(c);
					// The base layer returns to None when a file's data is done, and the code then
					// waits for the repeated EOT.
					if (ReceiveState == XModemReceiveState.None)
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("XModem receive complete", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						YReceiveState = YModemReceiveState.WaitForSecondEOT;
					}
					break;
				case YModemReceiveState.WaitForSecondEOT:
					if (c == XModemDataBlock.Eot)
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("2nd EOT received", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						HandleEOTReceived();
					}
					break;
				case YModemReceiveState.CancelDetected:
					if (c == XModemDataBlock.Can)
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("Received Cancel 2", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						// Two CAN bytes in a row cancel the whole transfer and release the receive
						// thread.
						SetError(ProtocolError.Cancelled, TransferState.SendingData);
						Cancel();
						YReceiveState = YModemReceiveState.None;
					}
					else
					{
						// Any other byte after a single CAN is treated as line noise: it is NAKed
						// and recorded as a CRC error.
						Port.Log.AddDebugEntry( new DebugLogRecord("Erroneous cancel received", DebugLogType.Protocol, DebugLogSubType.Error, 0));
						SendNak();
						SetError(ProtocolError.BadCrc, TransferState.ReceivingData);
						Port.Timers[CommTimer].Enabled = true;
					}
					break;
			}
		}

		protected override void ProcessTransmitchar(byte c)
		{
			switch (YTransmitState)
			{
				case YModemTransmitState.None:
					break;
				case YModemTransmitState.WaitForHandshake:
					if (IsValidHandshake(c))
					{
						QuickInitXModem();
						Port.Log.AddDebugEntry( new DebugLogRecord("Received handshake", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						// 'C' or the G character asks for CRC; any other handshake byte that
						// IsValidHandshake accepts selects the checksum.
						UseCRC = ((c == (byte)'C') || (c == XModemDataBlock.GChar));
						GMode = (c == XModemDataBlock.GChar);
						DoProgress(TransferState.SendingData);
						if (SendBlockZero())
						{
							Mode = XModemMode.XModem1K;
							Sending1KBlocks = true;
							// In G mode the sender does not wait for block zero's ACK. The XModem
							// layer goes straight to waiting for the receiver's second handshake
							// before sending data.
							if (GMode)
							{
								TransmitState = XModemTransmitState.WaitForHandshake;
								YTransmitState = YModemTransmitState.InXModemTransmit;
								Port.Timers[CommTimer].Enabled = true;
							}
							else
							{
								YTransmitState = YModemTransmitState.WaitForBlockZeroAck;
							}
							Port.Timers[CommTimer].Enabled = true;
						}
					}
					else if (c == XModemDataBlock.Can)
					{
						YTransmitState = YModemTransmitState.CancelDetected;
						Port.Timers[CommTimer].Enabled = true;
					}
					break;
				case YModemTransmitState.WaitForBlockZeroAck:
					if (c == XModemDataBlock.Ack)
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("Block zero good", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						// An ACK for an empty-name block zero means the end-of-batch block was
						// accepted, so the transfer closes with EOT.
						if (TransmitFilename.Length == 0)
						{
							Port.Log.AddDebugEntry( new DebugLogRecord("Zero length file - ending transmission", DebugLogType.Protocol, DebugLogSubType.Status, 0));
							SendEot();
							YTransmitState = YModemTransmitState.None;
						}
						else
						{
							Port.Log.AddDebugEntry( new DebugLogRecord("Starting XModem transmit", DebugLogType.Protocol, DebugLogSubType.Status, 0));
							// The first data block is sent as soon as block zero is ACKed; the
							// base layer then handles replies to it.
							SendNextBlock();
							TransmitState = XModemTransmitState.WaitForBlockReply;
							YTransmitState = YModemTransmitState.InXModemTransmit;
							Port.Timers[CommTimer].Enabled = true;
						}
					}
					else if (c == XModemDataBlock.Nak)
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("Block zero NAKed", DebugLogType.Protocol, DebugLogSubType.Error, 0));
						// Steps back so that SendBlockZero picks the same list entry again rather
						// than skipping a file.
						if (BlockZeroFromList) FileNumber--;
						SendBlockZero();
						Mode = XModemMode.XModem1K;
						Port.Timers[CommTimer].Enabled = true;
					}
					else if (c == XModemDataBlock.Can)
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("Received Cancel 1", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						YTransmitState = YModemTransmitState.CancelDetected;
						Port.Timers[CommTimer].Enabled = true;
					}
					else
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("Received unexpected character", DebugLogType.Protocol, DebugLogSubType.Error, 0));
						SendNak();
						Port.Timers[CommTimer].Enabled = true;
					}
					break;
				case YModemTransmitState.InXModemTransmit:
					base.ProcessTransmitchar(c);
					if (TransmitState == XModemTransmitState.None)
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("XModem transmit complete", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						// After each file the sender waits for a new handshake, which the receiver
						// sends after ACKing the second EOT, and the next block zero goes out in
						// 1K mode.
						YTransmitState = YModemTransmitState.WaitForHandshake;
						Mode = XModemMode.XModem1K;
						Sending1KBlocks = true;
					}
					break;
				case YModemTransmitState.CancelDetected:
					if (c == XModemDataBlock.Can)
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("Cancel 2 received", DebugLogType.Protocol, DebugLogSubType.Status, 0));
						SetError(ProtocolError.Cancelled, TransferState.SendingData);
						Cancel();
						YTransmitState = YModemTransmitState.None;
					}
					else
					{
						Port.Log.AddDebugEntry( new DebugLogRecord("Erroneous cancel received", DebugLogType.Protocol, DebugLogSubType.Error, 0));
						SendNak();
						// A stray byte after one CAN is NAKed, and the sender goes back to waiting
						// for a handshake.
						YTransmitState = YModemTransmitState.WaitForHandshake;
						Port.Timers[CommTimer].Enabled = true;
					}
					break;
			}
		}

	
		
		protected void BuildFileList()
		{
			// Filename is treated as a path with an optional wildcard in its last part. An empty
			// or null name gives an empty list.
			if (Filename == null || Filename.Length == 0)
			{
				FileList = new string[0];
				FileNumber = 0;
			}
			else
			{
				string dir = Path.GetDirectoryName(Filename);
				FileList = Directory.GetFiles(string.IsNullOrEmpty(dir) ? "." : dir, Path.GetFileName(Filename));
				FileNumber = 0;
			}
		}

		protected override void InitializeTransfer()
		{
			base.InitializeTransfer();
			// Registers the end-of-batch timer with the configured timeout; FinishTransfer removes
			// it again.
			YModemEndTimer = Port.Timers.Add(new TimerTrigger(TimeSpan.FromSeconds(_YModemEndTimeout), false, false));
		}

		protected override void FinishTransfer()
		{
			base.FinishTransfer();
			Port.Timers.Remove(YModemEndTimer);
		}

		
		/// Thread Methods
		protected override void TransmitThread()
		{
			Port.Log.AddDebugEntry(new DebugLogRecord("YModem: Transmit start", DebugLogType.Protocol, DebugLogSubType.Start, 0));
			InitializeTransfer();
			// The list is built after InitializeTransfer, and the NoFiles event is raised without
			// stopping the transfer. An empty list still lets the handler supply a stream, or else
			// ends the batch with an empty block zero.
			BuildFileList();
			if (FileList == null || FileList.Length == 0)
			{
				OnNoFiles(EventArgs.Empty);
			}
			try
			{
				GetTransmitFile();
				YTransmitState = YModemTransmitState.WaitForHandshake;
                Port.Timers[HandshakeTimer].Enabled = true;
				// The reset clears any earlier signal. WaitOne then blocks until a state setter or
				// the end timer sets a YModem state to None.
				YModemTransferDoneEvent.Reset();
				YModemTransferDoneEvent.WaitOne();
			}
			finally
			{
				// Runs even if the wait or setup throws, so the end timer is always removed from
				// the port.
				FinishTransfer();
				Port.Log.AddDebugEntry(new DebugLogRecord("YModem: Transmit end", DebugLogType.Protocol, DebugLogSubType.End, 0));
			}
		}

		protected override void ReceiveThread()
		{
			Port.Log.AddDebugEntry(new DebugLogRecord("YModem: Receive start", DebugLogType.Protocol, DebugLogSubType.Start, 0));
			InitializeTransfer();
			try
			{
				GetReceiveFile();
				// G mode comes from YMode and changes the handshake the receiver sends. Block zero
				// is always handled in 1K mode, whichever block size then arrives.
				GMode = (_YMode == YModemMode.YModemG);
				Mode = XModemMode.XModem1K;
                Port.Timers[HandshakeTimer].Enabled = true;
				YReceiveState = YModemReceiveState.WaitForBlockZeroStart;
				// The state is set before the handshake goes out, so the sender's reply is parsed
				// as a block zero start.
				SendHandshake();
				YModemTransferDoneEvent.Reset();
				YModemTransferDoneEvent.WaitOne();
			}
			finally
			{
				FinishTransfer();
				Port.Log.AddDebugEntry(new DebugLogRecord("YModem: Receive end", DebugLogType.Protocol, DebugLogSubType.End, 0));
			}
		}


		protected override void TimerExpired(object sender, TimerExpiredEventArgs e)
		{
			// When the end timer fires, both state machines are forced to None, ending the batch
			// and releasing the waiting thread. The base still sees every timer event.
			if (e.Handle == YModemEndTimer)
			{
				Port.Log.AddDebugEntry(new DebugLogRecord("YModem end timeout", DebugLogType.Protocol, DebugLogSubType.Timeout, 0));
				YReceiveState = YModemReceiveState.None;
				YTransmitState = YModemTransmitState.None;
			}
			base.TimerExpired(sender, e);
		}
#endregion
	}
}
