using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Provides waiting capabilities for a port.
	/// </summary>
	/// <remarks>
	/// <para>Example:</para>
	/// <code>
	/// static void WaitWithTimeoutDemo(Port port)
	/// {
	///		int wStatus = 0;
	///		const int mANSWER = 1;
	///		const int mDCAC = 2;
	///		
	///		port.WaitFor.Timeout = 5000;
	///		switch(port.WaitFor.SendAndWait("a/", "ANSWER", "DIRECT CONNECT AC[EK]"))
	/// 	{
	///			case mANSWER:
	///				Console.WriteLine("Remote modem has answered!");
	///				wStatus = 1;
	///				break;
	///			case mDCAC:
	///				Console.WriteLine("Remote modem has detected Data carrier!");
	///				wStatus=1;
	///				break;
	///			default:
	///				Console.WriteLine("Failed to establish a connection!");
	///				break;
	///		}
	/// 	port.WaitFor.Timeout = 0;
	/// }
	/// </code>
	/// </remarks>
	internal class WaitFor : IDisposable
	{
		#region Fields

		private bool				_Disposed;
		private IPort				_Port;
		private int[]				_Handles;
		/// <summary>
		/// A timeout of -1 is passed straight to ResetEvent.WaitOne, where it means wait without
		/// limit, so values below 1 disable the timeout.
		/// </summary>
		private int					_Timeout				= -1;
		private bool				_Waiting;
		private Match				_LastMatch;
		/// <summary>
		/// -3 means no outcome yet; the match handler only records a match while the result is
		/// still -3, so the first match wins and later ones are ignored.
		/// </summary>
		private int					result					= -3;

		//waiting threads
		private Thread				_WaitThread;
		private	ResetEvent			_WaitResetEvent;
		private	ResetEvent			_WaitForResponseEvent;

		/// <summary>
		/// Compared against the caller's thread hash code; a wait on the dispatch thread would
		/// block the thread that raises DataPacketMatch, so the match could never arrive.
		/// </summary>
		internal int		dispatcherThreadID;		// used to see if WaitFor is being called from the Dispatch thread, which is a no-no

		#endregion

		#region Constructor

		/// <summary>
		/// The default constructor.
		/// </summary>
		internal WaitFor(IPort port)
		{
			//set object defaults
			_Port = port;

			//add event listeners
			_Port.DataPacketMatch += new DataMatchEventHandler(_Port_DataPacketMatch);
			_Port.PortClosing += new PortClosingEventHandler(_Port_PortClosing);
		}

		#region Destructor

		/// <summary>
		/// Releases all resources that were used.
		/// </summary>
		public void Dispose()
		{
			if (!_Disposed)
			{
				//remove event listeners
				_Port.DataPacketMatch -= new DataMatchEventHandler(_Port_DataPacketMatch);
				_Port.PortClosing -= new PortClosingEventHandler(_Port_PortClosing);
			}
			_Disposed = true;
		}
		#endregion
		#endregion

		#region Public Properties
		/// <summary>
		/// Gets/sets the Timeout in milliseconds.  A value of 0 (or less than 0) disables the Timeout.
		/// </summary>
		public int Timeout
		{
			set
			{
				// Zero and negatives both map to -1, so the wait thread never receives 0, which
				// would return at once.
				if (value < 1)
					_Timeout = -1;
				else
					_Timeout = value;
			}
			get
			{
				return _Timeout;
			}
		}

		public Match LastMatch
		{
			get
			{
				return _LastMatch;
			}
		}
		#endregion

		#region Internal Methods

		/// <summary>
		/// Wait suspends the execution of the parent thread until a Packet is matched
		/// </summary>
		/// <param name="values">Packet values to wait for</param>
		/// <returns>The index of the Packet value that matched (0-based).  Returns -1 for a Timeout and -2 if waiting is aborted.</returns>
		internal int Wait(params string[] values)
		{
			if(dispatcherThreadID == Thread.CurrentThread.GetHashCode())
			{
				_Port.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Verbose, "Attempting to WaitFor from dispatcher thread");
				throw new TransPortException(ErrorCodes.WaitForInDispatcher);
			}

			// Only one wait may be active at a time; a second caller gets -3 straight away and no
			// listeners are registered for it.
			if (_Waiting == true)
			{
				return -3;
			}

			_Waiting = true;

			//reset waiting variables
			Setup();

			try
			{
				//loop through and set up a Packet listener for each string
				//request notification
				_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.Start);
				// Each handle's index matches its pattern's index in values, and that index is
				// what the match handler returns as the result.
				_Handles = new int[values.Length];

				for (int i=0; i < values.Length ; i ++)
				{
					_Handles[i] = _Port.DataPacket.Packets.Add(values[i], true);
				}

				_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.Verbose, "Timeout={0}", _Timeout);
				// The response event is reset before the wait thread is started; the wait
				// thread both resets and sets it, so its signal is not lost even if it fires
				// at once.
				_WaitForResponseEvent.Reset();
				_WaitThread.Start();

				Thread.Sleep(0);	//force the _WaitThread to wake up

				_WaitForResponseEvent.WaitOne();
			}
			finally
			{
				TearDown();
				switch (result)
				{
					case -1:
						_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, 0, Misc.StringToBytes("Timeout"));
						break;

					case -2:
						_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, 0, Misc.StringToBytes("Aborted"));
						break;

					case -3:
						_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, 0, Misc.StringToBytes("Aborted"));
						break;

					default:
						// A result of 0 or more indexes values directly, e.g. a match on "ANSWER"
						// in Wait("OK", "ANSWER") logs values[1].
						_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, result, Misc.StringToBytes(values[result]));
						break;
				}
				_Waiting = false;
			}
			return result;
		}


		/// <summary>
		/// SendAndWait is used to fire a command at the modem on another thread then wait for a response
		/// without risk of missing the response because the response happens to arrive between
		/// the Send and the Wait.
		/// </summary>
		/// <param name="values"></param>
		/// <returns></returns>
		internal int SendAndWait(params string[] values)
		{		
			if (dispatcherThreadID == Thread.CurrentThread.GetHashCode())
			{
				_Port.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Verbose, "Attempting to WaitFor from dispatcher thread");
				throw new TransPortException(ErrorCodes.WaitForInDispatcher);
			}

			if (_Waiting == true)
			{
				return -3;
			}

			//reset waiting variables
			Setup();

			try
			{
				//loop through and set up a Packet listener for each string
				//request notification
				_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.Start);
				// values[0] is the command to send, so the listener array is one shorter; a
				// single-element call registers no listeners and can only time out or abort.
				_Handles = new int[values.Length - 1];

				for (int i=1; i < values.Length ; i ++)
				{				
					// The handle for values[i] is stored at i-1, so the returned result is offset
					// by one from the values array.
					_Handles[i-1] = _Port.DataPacket.Packets.Add(values[i], true);
				}

				_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.Verbose, "Timeout={0}", _Timeout);
				_WaitForResponseEvent.Reset();
				_WaitThread.Start();

				Thread.Sleep(0);	//force the _WaitThread to wake up

				// the command is sent only after the packet triggers are set up, since the
				//   modem may respond before they are.
				try
				{
					_Port.Put(values[0]);
				}
				catch
				{
					_WaitResetEvent.Set();
					_WaitThread.Join();
					throw;
				}
				_WaitForResponseEvent.WaitOne();
			}
			finally
			{
				TearDown();

				switch (result)
				{
					case -1:
						_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, 0, Misc.StringToBytes("Timeout"));
						break;

					case -2:
						_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, 0, Misc.StringToBytes("Aborted"));
						break;

					case -3:
						_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, 0, Misc.StringToBytes("Aborted"));
						break;

					default:
						// The result is zero-based over the patterns only, so +1 skips the command
						// in values[0].
						_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, result, Misc.StringToBytes(values[result + 1]));
						break;
				}

				_Waiting = false;
			}

			return result;
		}

		#endregion

		#region Private Methods

		private void Setup()
		{
			// Setting _Waiting here also covers SendAndWait, which does not set it itself.
			_Waiting = true;
			_LastMatch = null;
			result = -3;
			_WaitResetEvent = new ResetEvent(false, false);
			_WaitForResponseEvent = new ResetEvent(false, false);

			// A new thread and new events are created for every wait, because TearDown closes the
			// events and a Thread cannot be restarted.
			_WaitThread = new Thread(new ThreadStart(WaitThreadStart));
			Platform.Threading.SetupThread(_WaitThread, "Wait thread");
		}

		private void TearDown()
		{
			//unregister packet listener
			foreach(int handle in _Handles)
			{
				_Port.DataPacket.Packets.RemoveSafely(handle);
			}

			_WaitResetEvent.Close();
			_WaitForResponseEvent.Close();
		}

		#region WaitThreadStart
		internal void WaitThreadStart()
		{
			_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.ThreadStart, DLLImports.SafeGetCurrentThreadId(), "Wait start");

			// This returns false only on timeout; a match or a port closing sets _WaitResetEvent
			// and leaves result at the value the handler stored.
			if (_WaitResetEvent.WaitOne(_Timeout) == false)
			{
				_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.Verbose, "Wait timed out");
				result = -1;
			}

			// Releasing the caller here is the only way Wait or SendAndWait returns normally,
			// whether on timeout, match or abort.
			_WaitForResponseEvent.Reset();
			_WaitForResponseEvent.Set();
		}
		#endregion

		#region Event Handlers

		private void _Port_DataPacketMatch(object sender, DataMatchEventArgs e)
		{
			//if we are waiting for Packets and haven't already matched to one then find out
			//of it's the one.
			if (_Waiting == true && result == -3)
			{
				// Handles belong to this wait only; matches from other packet listeners fall
				// through without changing the result.
				for (int i=0; i < _Handles.Length; i ++)
				{
					if (_Handles[i] == e.Handle)
					{
						result = i;
						_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.Verbose, "Wait found a match");
						_LastMatch = e.Match;
						_WaitResetEvent.Set();
						return;
					}
				}
			}
		}

		private void _Port_PortClosing(object sender, EventArgs e)
		{
			if (_Waiting == true)
			{
				_Port.Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.Verbose, "Wait terminating due to port closing");
				// A close aborts only an active wait, giving -2; when idle nothing is signalled.
				result = -2;
				_WaitResetEvent.Set ();
			}
		}

		#endregion
		#endregion
	}

}
