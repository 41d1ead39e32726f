/*
 * Runs a YModem batch file transfer on top of the inherited XModem engine. Each file is preceded
 * by block zero, which carries the name, the decimal length and an octal Unix date; the XModem
 * logic then moves the file data, and a block zero with an empty name ends the batch. The receive
 * and transmit threads prime a state, arm the handshake timer and block on an AutoResetEvent.
 * Incoming characters are routed through the YModem state and, while file data flows, into the
 * base class. Setting either YModem state to None, through a null block, a cancel, port close or
 * the end timer, signals that event and lets the thread finish the transfer.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace DraraTix.TransPort
{
	#region YModem protocol

	/// <summary>
	/// YModem protocol engine. Note that we use MANY XModem 
	/// elements, so be sure to hook up to the XModem events
	/// </summary>
	internal class YModem : XModem
	{
		#region Enums
		/// <summary>
		/// States of block zero parse
		/// </summary>
		public enum BlockZeroParseState
		{
			/// <summary>
			/// Pulling out the filename
			/// </summary>
			GetFilename,

			/// <summary>
			/// Pulling out the length
			/// </summary>
			GetLength,

			/// <summary>
			/// Pulling out the date field
			/// </summary>
			GetDate,

			/// <summary>
			/// Nothing much to do there, I is finished
			/// </summary>
			None
		};

		/// <summary>
		/// The state that YModem is in (receive).
		/// </summary>
		public enum YModemReceiveState
		{
			/// <summary>
			/// None
			/// </summary>
			None,

			/// <summary>
			/// Waiting for block zero start
			/// </summary>
			WaitForBlockZeroStart,

			/// <summary>
			/// Collecting block zero
			/// </summary>
			CollectBlockZero,

			/// <summary>
			/// Receiving file using XModem
			/// </summary>
			InXModemReceive,

			/// <summary>
			/// Waiting for second EOT
			/// </summary>
			WaitForSecondEOT,

			/// <summary>
			/// Detected a cancel
			/// </summary>
			CancelDetected
		}

		/// <summary>
		/// The state that YModem is in (transmit)
		/// </summary>
		public enum YModemTransmitState
		{
			/// <summary>
			/// None
			/// </summary>
			None,

			/// <summary>
			/// Waiting for a valid handshake
			/// </summary>
			WaitForHandshake,

			/// <summary>
			/// Waiting for ack of block zero
			/// </summary>
			WaitForBlockZeroAck,

			/// <summary>
			/// Sending file using XModem
			/// </summary>
			InXModemTransmit,

			/// <summary>
			/// Detected a cancel
			/// </summary>
			CancelDetected
		}

		#endregion

		#region variables
		/// <summary>
		/// An empty value means "no redirection"; when set, received files are placed here and the
		/// sender's path is always dropped.
		/// </summary>
		private string _alternateReceiveDir = string.Empty;
		
		private YModemMode _YMode;
		private YModemReceiveState _YReceiveState;
		private YModemTransmitState _YTransmitState;
		/// <summary>
		/// DateTime.MinValue means the sender gave no usable date, so the file's write time is left
		/// alone.
		/// </summary>
		private DateTime receiveFileDate = DateTime.MinValue;
		/// <summary>
		/// Length announced in block zero; zero means unknown, and no truncation is done then.
		/// </summary>
		private long receiveFileLen;
		/// <summary>
		/// Filled by BuildFileList; fileNumber indexes the next entry that SendBlockZero will
		/// offer.
		/// </summary>
		private string[] fileList;
		private int fileNumber;
		/// <summary>
		/// True when the last block zero took an entry from fileList, so a NAK can step fileNumber
		/// back and resend that same file.
		/// </summary>
		private bool blockZeroFromList;
		/// <summary>
		/// Handle returned by Port.Timers.Add in InitializeTransfer. It is valid only until
		/// FinishTransfer removes it.
		/// </summary>
		private int yModemEndTimer;
		private bool _stripPathsOnReceive = true;
		/// <summary>
		/// The transmit and receive threads wait on this; the YModem state setters signal it on
		/// reaching None.
		/// </summary>
		private System.Threading.AutoResetEvent yModemTransferDoneEvent;
		private bool _stripPathsOnTransmit = true;
		/// <summary>
		/// Chosen from the receiver's handshake character and used by SendFileNameBlock to pick CRC
		/// or an additive checksum.
		/// </summary>
		private bool useCRC = true;
		private string transmitFilename = string.Empty;
		/// <summary>
		/// In seconds; it is read once per transfer when the end timer is created.
		/// </summary>
		private int _YModemEndTimeout = 60;

		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		public YModem()
		{
			SuppressEvents = true;
			// Starts unsignalled. The threads also Reset it before waiting, so a Set from an
			// earlier transfer is discarded.
			yModemTransferDoneEvent = new System.Threading.AutoResetEvent(false);
		}

		/// <summary>
		/// YMode
		/// </summary>
		public YModemMode YMode
		{
			get
			{
				return _YMode;
			}
			set
			{
				_YMode = value;
			}
		}

		/// <summary>
		/// Alternate receive dir
		/// </summary>
		public string AlternateReceiveDir
		{
			get
			{
				return _alternateReceiveDir;
			}
			set
			{
				_alternateReceiveDir = value;
			}
		}

		/// <summary>
		/// State defines
		/// </summary>
		private YModemReceiveState YReceiveState
		{
			get
			{
				return _YReceiveState;
			}
			set
			{
				_YReceiveState = value;
				// Every state change is logged. Reaching None wakes the waiting thread, so any
				// path that sets None ends the transfer.
				Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Status, "_YReceiveState={0}", _YReceiveState);
				if (_YReceiveState == YModemReceiveState.None)
				{
					yModemTransferDoneEvent.Set();
				}
			}
		}

		/// <summary>
		/// Strip paths on receive
		/// </summary>
		public bool StripPathsOnReceive
		{
			get
			{
				return _stripPathsOnReceive;
			}
			set
			{
				_stripPathsOnReceive = value;
			}
		}
		
		/// <summary>
		/// Strip paths on transmit
		/// </summary>
		public bool StripPathsOnTransmit
		{
			get
			{
				return _stripPathsOnTransmit;
			}
			set
			{
				_stripPathsOnTransmit = value;
			}
		}
		
		/// <summary>
		/// Transmit state
		/// </summary>
		private YModemTransmitState YTransmitState
		{
			get
			{
				return _YTransmitState;
			}
			set
			{
				_YTransmitState = value;
				// Same contract as the receive state: None releases the thread blocked in
				// TransmitThread or ReceiveThread.
				Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Status, "_YTransmitState={0}", _YTransmitState);
				if (_YTransmitState == YModemTransmitState.None)
				{
					yModemTransferDoneEvent.Set();
				}
			}
		}

		/// <summary>
		/// YModemEndTimeout
		/// </summary>
		public int YModemEndTimeout
		{
			get
			{
				return _YModemEndTimeout;
			}
			set
			{
				_YModemEndTimeout = value;
			}
		}

		/// <summary>
		/// ClearBlock
		/// </summary>
		/// <param name="blockSize"></param>
		private void ClearBlock(uint blockSize)
		{
			// The overhead is taken from the current Mode, so Mode must already be set before a
			// block is started.
			DataBlock.StartNewBlock(blockSize, GetOverheadSize(Mode));
		}

		/// <summary>
		/// FixReceiveFilename
		/// </summary>
		/// <param name="Filename"></param>
		/// <returns></returns>
		public String FixReceiveFilename(string Filename)
		{
			// Turns the sender's forward slashes into backslashes, e.g. "dir/a.txt" becomes
			// "dir\a.txt".
			return Filename.Replace("/", @"\");
		}

		/// <summary>
		/// FixTransmitFilename
		/// </summary>
		/// <param name="Filename"></param>
		/// <returns></returns>
		public String FixTransmitFilename(string Filename)
		{
			// Used only when paths are kept; e.g. "dir\my file.txt" is sent as "dir/my_file.txt".
			return Filename.Replace(@"\", "/").Replace(" ", "_");
		}

		/// <summary>
		/// HandleEOTReceived
		/// </summary>
		protected override void HandleEOTReceived()
		{
			// While the base receiver is still active, the first EOT is NAKed. Otherwise this is
			// the second EOT: it is ACKed, a new handshake asks for the next block zero, and the
			// end timer bounds how long that wait may take.
			if (YReceiveState == YModemReceiveState.InXModemReceive)
			{
				SendNak();
			}
			else
			{
				SendAck();
				YReceiveState = YModemReceiveState.WaitForBlockZeroStart;
				SendHandshake();
				Port.Timers[HandshakeTimer].Enabled = true;
				Port.Timers[yModemEndTimer].Enabled = true;
			}
		}

			/// <summary>
		/// SendFileNameBlock
		/// </summary>
		/// <param name="Filename"></param>
		/// <param name="FileLen"></param>
		/// <param name="FileDate"></param>
		protected void SendFileNameBlock(
			string Filename,
			int FileLen,
			DateTime FileDate)
		{
			// Either only the bare name is sent, or the whole path is sent with separators and
			// spaces rewritten.
			if (StripPathsOnTransmit)
			{
				Filename = Path.GetFileName(Filename);
			}
			else
			{
				Filename = FixTransmitFilename(Filename);
			}

			// A new array is zero-filled, so whatever is not written stays as zero padding.
			byte[] block = new byte[1024];

			int offset = 0;

			int x;
			// Each char is cast to a byte, which keeps only its low 8 bits. The name is cut short
			// if needed so that room is left for the terminator.
			for (x = 0; x < Filename.Length && offset < (STX_BLOCK_SIZE - 1); x++)
			{
				block[offset++] = (byte)Filename[x];
			}

			// For an empty name the block starts with 0, which is the null pathname block that
			// ends a batch at the receiver.
			block[offset++] = 0;

			// A zero length drops both the length and the date, because the date is only appended
			// after a length.
			string out_string = FileLen != 0 ? FileLen.ToString(CultureInfo.InvariantCulture) : string.Empty;

			if (out_string.Length > 0)
			{
				string s = Misc.DateTimeToOctalString(FileDate);
				if (s.Length > 0)
				{
					out_string += " " + s;
				}
			}

			// The length and date are written only if they fit. Otherwise the block carries just
			// the name and its terminator.
			if (out_string.Length + offset < (STX_BLOCK_SIZE - 2))
			{
				for (x = 0; x < out_string.Length; x++)
				{
					block[offset++] = (byte)out_string[x];
				}
			}

			short crc = 0;
			byte sum = 0;

			// Content that fits leaves room in the short block, so the short SOH block is used.
			// The block number is 0 and its complement is 255.
			if (offset < (SOH_BLOCK_SIZE - 2))
			{
				Port.Put(SOH);
				Port.Put((byte)0);
				Port.Put((byte)255);

				// The whole block goes out, trailing zero padding included, and the checks below
				// cover all of it.
				Port.Put(block, 0, SOH_BLOCK_SIZE);	

				// The byte sum wraps modulo 256, giving the one-byte checksum used when CRC was
				// not requested.
				for (int i = 0; i < SOH_BLOCK_SIZE; i++)
				{
					sum += block[i];
				}

				crc = XModemDataBlock.CalculateCRC(block, SOH_BLOCK_SIZE);
				
				if (useCRC)
				{
					// The CRC is sent high byte first.
					Port.Put((byte)((crc & 0xFF00) >> 8));
					Port.Put((byte)(crc & 0x00FF));
				}
				else
				{
					Port.Put(sum);
				}
			}
			else
			{
				// Longer headers go in a 1024-byte STX block, with the same block number 0 and
				// complement 255.
				Port.Put(STX);
				Port.Put((byte)0);
				Port.Put((byte)255);

				Port.Put(block, 0, STX_BLOCK_SIZE);	

				for (int i = 0; i < STX_BLOCK_SIZE; i++)
				{
					sum += block[i];
				}

				crc = XModemDataBlock.CalculateCRC(block, BLOCKSIZE_1024);

				if (useCRC)
				{
					Port.Put((byte)((crc & 0xFF00) >> 8));
					Port.Put((byte)(crc & 0x00FF));
				}
				else
				{
					Port.Put(sum);
				}
			}
		}

		/// <summary>
		/// FinishFileDownload
		/// </summary>
		protected override void FinishFileDownload()
		{
			// The announced length is cleared before the base finishes the download.
			receiveFileLen = 0;
			base.FinishFileDownload();
			// The date is applied only for a real file on disk. It is written as a UTC write time
			// because it was derived from Unix seconds.
			if (receiveFileDate != DateTime.MinValue && File.Exists(ReceiveFile))
			{
				File.SetLastWriteTimeUtc(ReceiveFile, receiveFileDate);
			}
		}

		/// <summary>
		/// Do finalize transfer stuff, such as setting length
		/// </summary>
		protected override void PreOnFileDownloaded()
		{
			// XModem pads the last block, so the stream is cut back to the announced size. For
			// example, a 1000-byte file received as one 1024-byte block ends at 1000.
			if (receiveFileLen != 0)
			{
				TransferStream.SetLength(receiveFileLen);
			}
		}

		/// <summary>
		/// ProcessReceiveBlockZero
		/// </summary>
		/// <param name="Block"></param>
		protected void ProcessReceiveBlockZero(XModemDataBlock Block)
		{
			// Fields are split by position: the name ends at NUL, the length ends at a space or
			// NUL, and the date ends at a space or NUL.
			BlockZeroParseState parseState = BlockZeroParseState.GetFilename;
			StringBuilder field = new StringBuilder();

			// Values from any previous file are reset so that a field missing from this block
			// cannot carry over.
			ReceiveFile = string.Empty;
			receiveFileLen = 0;
			receiveFileDate = DateTime.MinValue;

			long x;
			for (x = 0; x < Block.BlockSize && parseState != BlockZeroParseState.None; x++)
			{
				switch (parseState)
				{
					case BlockZeroParseState.GetFilename:
					{
						if ((char)Block.Data[x] == '\0')
						{
							ReceiveFile = FixReceiveFilename(field.ToString());
							field = new StringBuilder();
							parseState = BlockZeroParseState.GetLength;
						}
						else
						{
							field.Append((char)Block.Data[x]);
						}
						break;
					}

					case BlockZeroParseState.GetLength:
					{
						if ((char)Block.Data[x] == ' ' || (char)Block.Data[x] == '\0')
						{
							try
							{
								// Leading characters outside '1'..'9' are dropped, e.g. " 123"
								// becomes "123". A field of just "0" ends up empty, fails to
								// parse, and leaves the length at 0.
								while (field.Length > 0 && (field[0] <= '0' || field[0] > '9'))
								{
									field.Remove(0, 1);
								}
					
								// Any parse failure is swallowed and the length stays 0, meaning
								// unknown.
								receiveFileLen = Int64.Parse(field.ToString(), CultureInfo.InvariantCulture);
							}
							catch (FormatException)
							{
							}
							catch (ArgumentNullException)
							{
							}
							catch (OverflowException)
							{
							}
							catch (ArgumentOutOfRangeException)
							{
							}

							field = new StringBuilder();
							// A NUL right after the length ends parsing; a space moves on to the
							// date.
							parseState = ((char)Block.Data[x] == '\0') ? BlockZeroParseState.None : BlockZeroParseState.GetDate;
						}
						else
						{
							field.Append((char)Block.Data[x]);
						}
						break;
					}

					case BlockZeroParseState.GetDate:
					{
						if ((char)Block.Data[x] == ' ' || (char)Block.Data[x] == '\0')
						{
							try
							{
								while (field.Length > 0 && (field[0] <= '0' || field[0] > '9'))
								{
									field.Remove(0, 1);
								}
					
								// The date is octal seconds since 1970. Each second is 10,000,000
								// ticks, so "10" (octal) gives 8 seconds past midnight, 1 January
								// 1970.
								long unixTime = Misc.OctalStringToLong(field.ToString());
								DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0, 0);
								long startTicks = unixStart.Ticks;
								receiveFileDate = new DateTime(startTicks + unixTime * 10000000);
							}
							catch (FormatException)
							{
							}
							catch (ArgumentNullException)
							{
							}
							catch (OverflowException)
							{
							}
							catch (ArgumentOutOfRangeException)
							{
							}

							// Parsing stops after the date; any further fields in the block are
							// ignored.
							parseState = BlockZeroParseState.None;
						}
						else
						{
							field.Append((char)Block.Data[x]);
						}
						break;
					}
				}
			}

			DateTime existingDate = DateTime.MinValue;
			long existingLength = 0;
			bool fileExists = false;

			// The existing-file details are read for the name as sent, before the stripping and
			// redirection below change ReceiveFile.
			if (File.Exists(ReceiveFile))
			{
				fileExists = true;
				FileInfo fi = new FileInfo(ReceiveFile);
				existingLength = fi.Length;
				existingDate = fi.LastWriteTime;
			}

			bool append = false;

			// When an alternate directory is set, the path is stripped even if StripPathsOnReceive
			// is false.
			if (StripPathsOnReceive || AlternateReceiveDir.Length > 0)
			{
				ReceiveFile = Path.GetFileName(ReceiveFile);
			}

			if (AlternateReceiveDir.Length > 0)
			{
				string slash = @"" + Path.DirectorySeparatorChar;
				// A separator is added only if it is missing, e.g. "C:\in" plus "a.txt" gives
				// "C:\in\a.txt".
				ReceiveFile = AlternateReceiveDir + ((AlternateReceiveDir.EndsWith(slash)) ? ("") : (slash)) + ReceiveFile;
			}

			AllowFileDownloadEventArgs e;
			
			// The lengths are passed as int. Append starts false, and the handler may change the
			// destination, choose to append, or supply a stream.
			e = new AllowFileDownloadEventArgs(
				ReceiveFile, 
				ReceiveFile,
				(int)(receiveFileLen),
				(int)existingLength,
				receiveFileDate,
				existingDate,
				fileExists,
				append,
				false,
				false);

			OnAllowFileDownload(e);

			// fix a possible problem
			ReceiveFile = e.DestFilename;

			// The handler's choice decides below whether the file is appended or recreated.
			append = e.Append;

			// A stream supplied by the handler replaces file output, and no directory or file is
			// created.
			if (e.TransferToStream)
			{
				Port.Log.AddDebugEntry(new DebugLogRecord("Receiving to stream"));
				TransferStream = e.TransferStream;
			}
			else
			{
				// Missing parent directories are created first so the FileStream can open.
				string dir = Path.GetDirectoryName(ReceiveFile);
				if (dir != null && dir.Length > 0 && !Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}

				Port.Log.AddDebugEntry(new DebugLogRecord("Receiving to " + ReceiveFile));
				// FileShare.Read lets other readers open the file while it is being written.
				TransferStream = new FileStream(
					ReceiveFile, 
					append ? FileMode.Append : FileMode.Create, 
					FileAccess.Write, 
					FileShare.Read);
			}
		}

		/// <summary>
		/// GetTransmitFile
		/// </summary>
		/// <param name="Filename"></param>
		/// <returns></returns>
		protected bool GetTransmitFile(string Filename)
		{
			// An already-open TransferStream is reused as is, without raising TransmitNextFile.
			if (TransferStream != null)
			{
				Port.Log.AddDebugEntry("GetTransmitFile: TransferStream is not null, returning.");
				return true;
			}
			// NoMoreFiles starts true when no name is given; the handler may clear it and supply a
			// file or a stream.
			TransmitNextFileEventArgs e = new TransmitNextFileEventArgs(Filename, Filename.Length == 0);

			OnTransmitNextFile(e);

			if (e.NoMoreFiles)
			{
				Port.Log.AddDebugEntry(new DebugLogRecord("No more files"));
				// Ending the batch sends the null pathname block. Setting the YModem state to None
				// then wakes TransmitThread.
				SendFileNameBlock(string.Empty, 0, DateTime.MinValue);
				TransmitState = XModemTransmitState.FinishTransfer;
				YTransmitState = YModemTransmitState.None;
				return false;
			}
			
			transmitFilename = e.SourceFilename;

			if (!e.TransferFromStream)
			{
				Port.Log.AddDebugEntry(new DebugLogRecord("Transmitting " + transmitFilename));
                // The file is opened read-only with FileShare.Read for the duration of the send.
                TransferStream = new FileStream(
                    transmitFilename, 
                    FileMode.Open, 
                    FileAccess.Read, 
                    FileShare.Read);
            }
			else
			{
				Port.Log.AddDebugEntry(new DebugLogRecord("Transmitting from stream"));
				TransferStream = e.TransferStream;
			}
			return true;
		}

		/// <summary>
		/// SendBlockZero
		/// </summary>
		/// <returns></returns>
		protected bool SendBlockZero()
		{
			// The next list entry is used when one remains. Its length and date are filled only if
			// the file exists on disk, and the length is truncated to int.
			int FileLen = 0;
			DateTime FileDate = DateTime.MinValue;

			transmitFilename = string.Empty;
			blockZeroFromList = false;

			if (fileNumber < fileList.Length)
			{
				transmitFilename = fileList[fileNumber];
				if (File.Exists(transmitFilename))
				{
					FileInfo fi = new FileInfo(transmitFilename);
					FileLen = (int)(fi.Length);
					FileDate = fi.LastWriteTime;
				}
				fileNumber++;
				blockZeroFromList = true;
			}

			// With the list exhausted the name is empty, so the handler is asked with NoMoreFiles
			// already set. A false return means the null block was sent instead.
			if (GetTransmitFile(transmitFilename))
			{
				SendFileNameBlock(transmitFilename, FileLen, FileDate);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Clean up on port close
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected override void PortOpenClose(object sender, PortOpenCloseEventArgs e)
		{
			// Closing the port while either side is active records a failure before the base
			// cleanup runs.
			if (!e.Open && (YTransmitState != YModemTransmitState.None || YReceiveState != YModemReceiveState.None))
			{
				TransferFailed = true;
				LastError = ProtocolError.PortClosed;
			}
			base.PortOpenClose(sender, e);
			if (!e.Open)
			{
				// Forcing both states to None after the base cleanup releases any thread still
				// waiting.
				YTransmitState = YModemTransmitState.None;
				YReceiveState = YModemReceiveState.None;
			}
		}

		/// <summary>
		/// Main message handler routine
		/// </summary>
		/// <param name="c"></param>
		protected override void ProcessReceiveChar(byte c)
		{
			// Bytes are routed by the YModem receive state. Only InXModemReceive hands them to the
			// XModem receiver.
			switch (YReceiveState)
			{
				case YModemReceiveState.None:
				{
					break;
				}

				case YModemReceiveState.WaitForBlockZeroStart:
				{
					// Got block?
					if (c == SOH || c == STX)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Received block start"));
						Port.Timers[HandshakeTimer].Enabled = false;
						Port.Timers[yModemEndTimer].Enabled = false;
						ClearBlock((uint)((c == SOH) ? SOH_BLOCK_SIZE : STX_BLOCK_SIZE));
						DataBlock.AddCharacterToDataBlock(c);
						Mode = XModemMode.XModem1K;
						DoProgress(TransferState.ReceivingData);
						Port.Log.AddDebugEntry(new DebugLogRecord("Collecting filename block"));
						YReceiveState = YModemReceiveState.CollectBlockZero;
						Port.Timers[CommTimer].Enabled = true;
					}
					else if (c == EOT)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Received EOT"));
						Port.Timers[HandshakeTimer].Enabled = false;
						DoProgress(TransferState.CleaningUp);
						YReceiveState = YModemReceiveState.None;
						Port.Timers[CommTimer].Enabled = true;
					}
					else if (c == CAN)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Received Cancel 1"));
						Port.Timers[HandshakeTimer].Enabled = false;
						DoProgress(TransferState.Cancelling);
						YReceiveState = YModemReceiveState.CancelDetected;
						Port.Timers[CommTimer].Enabled = true;
					}
					else
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Received unexpected character", DebugLogType.Protocol, DebugLogSubType.Error));
						SendNak();
						SetError(ProtocolError.MissingSoh, TransferState.ReceivingData);
						DoProgress(TransferState.CleaningUp);
						Port.Timers[CommTimer].Enabled = true;
					}
					break;
				}

				case YModemReceiveState.CollectBlockZero:
				{
					// Bytes accumulate until the block is complete, and only then is it checked.
					DataBlock.AddCharacterToDataBlock(c);

					if (DataBlock.HaveCompleteBlock)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Received block"));

						if (DataBlock.IsValidDataBlock(Mode))
						{
							if (DataBlock.BlockNumber == 0)
							{
								Port.Log.AddDebugEntry(new DebugLogRecord("File information block"));

								SendAck();
								ReceiveFile = string.Empty;
								// A first data byte of 0 is the null pathname block. Parsing is
								// skipped, the name stays empty, and the batch ends.
								if (DataBlock.Data[0] != 0)
									ProcessReceiveBlockZero(DataBlock);

								if (ReceiveFile.Length == 0)
								{
									Port.Log.AddDebugEntry(new DebugLogRecord("Null pathname block"));
									YReceiveState = YModemReceiveState.None;
								}
								else
								{
									// A valid file header restarts XModem for the file data and
									// sends a fresh handshake to ask for the first data block.
									QuickInitXModem();
									YReceiveState = YModemReceiveState.InXModemReceive;
									Port.Log.AddDebugEntry(new DebugLogRecord("Starting XModem receive"));
									SendHandshake();
									ReceiveState = XModemReceiveState.WaitForBlock;
									Port.Timers[CommTimer].Enabled = true;
								}
							}
							else
							{
								Port.Log.AddDebugEntry(new DebugLogRecord("Did not receive file information block", DebugLogType.Protocol, DebugLogSubType.Error));

								// A valid block that is not numbered 0 is NAKed, and the receiver
								// waits for block zero again.
								SendNak();
								SetError(ProtocolError.BadBlockNumber, TransferState.ReceivingData);
								YReceiveState = YModemReceiveState.WaitForBlockZeroStart;
								Port.Timers[CommTimer].Enabled = true;
							}
						}
						else
						{
							Port.Log.AddDebugEntry(new DebugLogRecord("Bad block", DebugLogType.Protocol, DebugLogSubType.Error));

							SendNak();
							// The replacement block is sized from the failed block's header byte.
							// The state stays CollectBlockZero, so the retransmission is collected
							// directly.
							ClearBlock((uint)((DataBlock.FullBlock[0] == SOH) ? SOH_BLOCK_SIZE : STX_BLOCK_SIZE));
							SetError(DataBlock.LastError, TransferState.ReceivingData);
							Port.Timers[CommTimer].Enabled = true;
						}
						DoProgress(TransferState.ReceivingData);
					}
					break;
				}

				case YModemReceiveState.InXModemReceive:
				{
					// Bytes go to XModem until it returns to None, after which one more EOT is
					// expected.
					base.ProcessReceiveChar(c);
					if (ReceiveState == XModemReceiveState.None)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("XModem receive complete"));
						YReceiveState = YModemReceiveState.WaitForSecondEOT;
					}
					break;
				}

				case YModemReceiveState.WaitForSecondEOT:
				{
					// Any other byte is ignored while waiting for the second EOT.
					if (c == EOT)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("2nd EOT received"));
						HandleEOTReceived();
					}
					break;
				}

				case YModemReceiveState.CancelDetected:
				{
					// Two CANs in a row cancel the transfer, and setting None releases the waiting
					// thread.
					if (c == CAN)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Received Cancel 2"));
						SetError(ProtocolError.Cancelled, TransferState.SendingData);
						Cancel();
						YReceiveState = YModemReceiveState.None;
					}
					else
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Erroneous cancel received", DebugLogType.Protocol, DebugLogSubType.Error));
						// A byte other than a second CAN is NAKed and the receiver falls back to
						// waiting for block zero.
						SendNak();
						YReceiveState = YModemReceiveState.WaitForBlockZeroStart;
						SetError(ProtocolError.BadCrc, TransferState.ReceivingData);
						Port.Timers[CommTimer].Enabled = true;
					}
					break;
				}
			}
		}
		
		/// <summary>
		/// Handles characters received
		/// </summary>
		/// <param name="c"></param>
		protected override void ProcessTransmitchar(byte c)
		{
			// Bytes are routed by the YModem transmit state. Only InXModemTransmit hands them to
			// the XModem sender.
			switch (YTransmitState)
			{
				case YModemTransmitState.None:
				{
					break;
				}

				case YModemTransmitState.WaitForHandshake:
				{
					if (IsValidHandshake(c))
					{
						QuickInitXModem();
						Port.Log.AddDebugEntry(new DebugLogRecord("Received handshake"));
						// The handshake character picks the mode: 'C' or 'G' means CRC, otherwise
						// a checksum; 'G' also selects G mode.
						useCRC = (c == 'C' || c == 'G');
						GMode = (c == 'G');
						DoProgress(TransferState.SendingData);

						if (SendBlockZero())
						{
							Mode = XModemMode.XModem1K;
							Sending1KBlocks = true;
							// In G mode no ACK for block zero is expected. The base sender waits
							// for the receiver's next handshake before sending data.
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
					else if (c == CAN)
					{
						YTransmitState = YModemTransmitState.CancelDetected;
						Port.Timers[CommTimer].Enabled = true;
					}
					break;
				}

				case YModemTransmitState.WaitForBlockZeroAck:
				{
					if (c == ACK)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Block zero good"));
						// An ACKed block zero with an empty name ends the session with EOT instead
						// of sending data.
						if (transmitFilename.Length == 0)
						{
							Port.Log.AddDebugEntry(new DebugLogRecord("Zero length file - ending transmission"));
							SendEot();
							YTransmitState = YModemTransmitState.None;
						}
						else
						{
							Port.Log.AddDebugEntry(new DebugLogRecord("Starting XModem transmit"));
							// On the ACK the first data block is sent immediately, and replies are
							// then handled by the base sender.
							SendNextBlock();
							TransmitState = XModemTransmitState.WaitForBlockReply;
							YTransmitState = YModemTransmitState.InXModemTransmit;
							Port.Timers[CommTimer].Enabled = true;
						}
					}
					else if (c == NAK)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Block zero NAKed", DebugLogType.Protocol, DebugLogSubType.Error));
						// A NAK resends block zero. fileNumber is stepped back first so the same
						// list entry is offered again.
						if (blockZeroFromList)
							fileNumber--;
						SendBlockZero();
						Mode = XModemMode.XModem1K;
						Port.Timers[CommTimer].Enabled = true;
					}
					else if (c == CAN)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Received Cancel 1"));
						YTransmitState = YModemTransmitState.CancelDetected;
						Port.Timers[CommTimer].Enabled = true;
					}
					else
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Received unexpected character", DebugLogType.Protocol, DebugLogSubType.Error));
						// Unexpected bytes are NAKed and the state is kept, so block zero is still
						// awaited.
						SendNak();
						Port.Timers[CommTimer].Enabled = true;
					}
					break;
				}

				case YModemTransmitState.InXModemTransmit:
				{
					base.ProcessTransmitchar(c);
					// When XModem finishes a file, the sender goes back to waiting for a handshake
					// so the next block zero can be sent in 1K mode.
					if (TransmitState == XModemTransmitState.None)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("XModem transmit complete"));
						YTransmitState = YModemTransmitState.WaitForHandshake;
						Mode = XModemMode.XModem1K;
						Sending1KBlocks = true;
					}
					break;
				}

				case YModemTransmitState.CancelDetected:
				{
					// A second CAN cancels. Anything else is NAKed and the sender returns to
					// waiting for a handshake.
					if (c == CAN)
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Cancel 2 received"));
						SetError(ProtocolError.Cancelled, TransferState.SendingData);
						Cancel();
						YTransmitState = YModemTransmitState.None;
					}
					else
					{
						Port.Log.AddDebugEntry(new DebugLogRecord("Erroneous cancel received", DebugLogType.Protocol, DebugLogSubType.Error));
						SendNak();
						YTransmitState = YModemTransmitState.WaitForHandshake;
						Port.Timers[CommTimer].Enabled = true;
					}
					break;
				}
			}
		}

		/// <summary>
		/// BuildFileList
		/// </summary>
		protected void BuildFileList()
		{
			// With no name the list is empty, and files can then come only from the
			// TransmitNextFile handler.
			if (Filename == null || Filename.Length == 0)
			{
				fileList = new string[0];
				fileNumber = 0;
			}
			else
			{
				string dir = Path.GetDirectoryName(Filename);
				// The name part is used as a search pattern, so "out\*.txt" searches "out" for
				// "*.txt", and "*.bin" searches the current directory.
				fileList = Directory.GetFiles(string.IsNullOrEmpty(dir) ? "." : dir, Path.GetFileName(Filename));
				fileNumber = 0;
			}
		}

		/// <summary>
		/// InitializeTransfer
		/// </summary>
		protected override void InitializeTransfer()
		{
			base.InitializeTransfer();
			// A new end timer is created for each transfer using the current timeout.
			// FinishTransfer removes it.
			yModemEndTimer = Port.Timers.Add(new TimerTrigger(TimeSpan.FromSeconds(_YModemEndTimeout), false, false));
		}

		/// <summary>
		/// FinishTransfer
		/// </summary>
		protected override void FinishTransfer()
		{
			base.FinishTransfer();
			Port.Timers.Remove(yModemEndTimer);
		}

		/// <summary>
		/// TransmitThread
		/// </summary>
		protected override void TransmitThread()
		{
			Port.Log.AddDebugEntry(new DebugLogRecord("YModem: Transmit start", DebugLogType.Protocol, DebugLogSubType.Start));
			
			InitializeTransfer();

			// build the list of local files
			BuildFileList();

			// OnNoFiles is only raised here; the transfer still continues, so a handler can still
			// supply files later.
			if (fileList == null || fileList.Length == 0)
			{
				OnNoFiles(new EventArgs());
			}

			try
			{
				GetTransmitFile();

				YTransmitState = YModemTransmitState.WaitForHandshake;
				Port.Timers[HandshakeTimer].Enabled = true;

				// The thread blocks until a transmit-state change to None signals the event.
				yModemTransferDoneEvent.Reset();
				yModemTransferDoneEvent.WaitOne();
			}
			finally
			{
				// The finally block ensures the end timer is removed and the base cleanup runs
				// even if an exception occurs.
				FinishTransfer();
				Port.Log.AddDebugEntry(new DebugLogRecord("YModem: Transmit end", DebugLogType.Protocol, DebugLogSubType.End));
			}
		}

		/// <summary>
		/// ReceiveThread
		/// </summary>
		protected override void ReceiveThread()
		{
			Port.Log.AddDebugEntry(new DebugLogRecord("YModem: Receive start", DebugLogType.Protocol, DebugLogSubType.Start));
			InitializeTransfer();

			try
			{
				GetReceiveFile();

				// G mode is chosen from YMode before the handshake is sent, so the handshake
				// character matches the mode.
				GMode = (_YMode == YModemMode.YModemG);
				Mode = XModemMode.XModem1K;
				Port.Timers[HandshakeTimer].Enabled = true;
				// The state is set before the handshake goes out, so the first reply is handled in
				// WaitForBlockZeroStart.
				YReceiveState = YModemReceiveState.WaitForBlockZeroStart;
				SendHandshake();

				yModemTransferDoneEvent.Reset();
				yModemTransferDoneEvent.WaitOne();
			}
			finally
			{
				FinishTransfer();
				Port.Log.AddDebugEntry(new DebugLogRecord("YModem: Receive end", DebugLogType.Protocol, DebugLogSubType.End));
			}
		}

		/// <summary>
		/// Timer handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected override void TimerExpired(object sender, TimerExpiredEventArgs e)
		{
			base.TimerExpired(sender, e);
			// The end timer is armed after each file's final EOT and stopped by the next block
			// start. If it expires, both states are forced to None, ending the wait.
			if (e.Handle == yModemEndTimer)
			{
				Port.Log.AddDebugEntry(new DebugLogRecord("YModem end timeout", DebugLogType.Protocol, DebugLogSubType.Timeout));
				YReceiveState = YModemReceiveState.None;
				YTransmitState = YModemTransmitState.None;
			}
		}
	}

	#endregion
}
