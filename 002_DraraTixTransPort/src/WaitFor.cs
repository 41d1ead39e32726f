using System;
using System.Text.RegularExpressions;
using System.Threading;
namespace DraraTix.TransPort
{
	/// <summary>
	/// WaitFor allows the programmer to block the calling thread while TransPort waits for a pattern
	/// </summary>
	internal class WaitFor : IDisposable
	{
		#region Private Variables

		/// <summary>
		/// Negative so they cannot clash with a match result, which is the index of the matched
		/// pattern.
		/// </summary>
		private const int WAIT_TIMEOUT = -1;
		private const int WAIT_ABORTED = -2;
		private const int NO_MATCH = -3;

		private IPort _Port;
		private int[] _Handles;
		internal int dispatcherThreadID;
		private Thread _WaitThread;
		private ResetEvent _WaitResetEvent;
		private ResetEvent _WaitForResponseEvent;
		private bool _Disposed = false;
		private int result = NO_MATCH;
		private bool _Waiting = false;
		private int _Timeout = -1;
		private Match _LastMatch = null;

		#endregion
		#region Constructors
		internal WaitFor(IPort port)
		{
			_Port = port;
			_Port.DataPacketMatch +=new DataMatchEventHandler(_Port_DataPacketMatch);
			_Port.PortClosing +=new PortClosingEventHandler(_Port_PortClosing);
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			// Remove event handlers we added...
			//This class is *not* a base class, therefore we do not need to implement all of the disposable semantics

			if (!_Disposed)
			{
				_Port.DataPacketMatch -= new DataMatchEventHandler(this._Port_DataPacketMatch);
				_Port.PortClosing -= new PortClosingEventHandler(this._Port_PortClosing);
			}
			_Disposed = true;
		}

		#endregion
		#region Properties

		/// <summary>
		/// Gets or sets the timeout value in milliseconds
		/// Value must be between 0 and Int32.MaxValue.  If the value is 0, or if Wait or SendAndWait is not called, the timeout is infinite
		/// </summary>
		public int Timeout
		{
			get
			{
				return _Timeout;
			}
			// Any value below 1 becomes Infinite (-1), so 0 means wait forever.
			set
			{
				if (value<1)
				{
					_Timeout =System.Threading.Timeout.Infinite;
				}
				else
				{
					_Timeout=value;
				}
			}
		}

		/// <summary>
		/// Provides access to the pattern match which satisfied the last call to Wait or SendAndWait
		/// </summary>
		public Match LastMatch
		{
			get { return _LastMatch; }
		}

		#endregion

		#region WaitThread
		
		/// <summary>
		/// Returns the index into values of the first pattern to match, or a negative code. A
		/// second caller while a wait is active gets WAIT_ABORTED at once.
		/// </summary>
		internal int Wait(params string[] values)
		{
			//Don't allow this to be called from the Dispatcher
			if (this.dispatcherThreadID == Thread.CurrentThread.GetHashCode() )
			{
				((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Verbose, "Attempting to WaitFor from dispatcher thread");
				throw new TransPortException(ErrorCodes.WaitForInDispatcher);
			}
			if (_Waiting)
			{
				// Another thread is waiting on this port
				return WAIT_ABORTED;
			}
			// Set before Setup registers patterns so a match event arriving early is not ignored.
			_Waiting=true;
			this.Setup();
			try
			{
				((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.Start);
				_Handles = new int[values.Length];
				for (int i=0; i<values.Length; i++)
				{
					// Handles line up with values, so the index found in the match handler is also
					// the index into values.
					_Handles[i] = _Port.DataPacket.Packets.Add( values[i], true);
				}
				((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.WaitTimeout, "Timeout={0}", this._Timeout );
				// Reset comes before the thread starts, so a Set from a thread that finishes at
				// once is not lost.
				_WaitForResponseEvent.Reset();
				_WaitThread.Start();
				Thread.Sleep(0);
				_WaitForResponseEvent.WaitOne();
			}
			finally
			{
				this.TearDown();
				switch( result )
				{
					case     WAIT_TIMEOUT:
						((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, 0, Misc.StringToBytes("Timeout") );
						break;
					case     WAIT_ABORTED:
						((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, 0, Misc.StringToBytes("Aborted") );
						break;
					case     NO_MATCH:
						((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, 0, Misc.StringToBytes("Aborted") );
						break;
					default:
						((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, result, Misc.StringToBytes(values[result]));
						break;
				}
				_Waiting = false;
			}
			return result;
		}

		/// <summary>
		/// values[0] is sent and values[1..] are the patterns, so a result of i refers to values[i
		/// + 1]. values needs at least one element.
		/// </summary>
		internal int SendAndWait(params string[] values)
		{
			//Don't allow this to be called from the Dispatcher
			if (this.dispatcherThreadID == Thread.CurrentThread.GetHashCode() )
			{
				((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Verbose, "Attempting to WaitFor from dispatcher thread");
				throw new TransPortException(ErrorCodes.WaitForInDispatcher);
			}
			if (_Waiting)
			{
				// Another thread is waiting on this port
				return WAIT_ABORTED;
			}
			this.Setup();
			try
			{
				((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.Start);
				// Pattern handles are registered before sending so a fast reply is not missed.
				_Handles = new int[values.Length-1];
				for (int i=1; i<values.Length; i++)
				{
					_Handles[i-1] = _Port.DataPacket.Packets.Add( values[i], true );
				}
				((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.WaitTimeout, "Timeout={0}", this._Timeout );
				_WaitForResponseEvent.Reset();
				_WaitThread.Start();
				Thread.Sleep(0);
				_Port.Put(values[0]);
				_WaitForResponseEvent.WaitOne();
			}
			finally
			{
				this.TearDown();
					switch( result )
					{
						case     WAIT_TIMEOUT:
							((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, 0, Misc.StringToBytes("Timeout") );
							break;
						case     WAIT_ABORTED:
							((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, 0, Misc.StringToBytes("Aborted") );
							break;
						case     NO_MATCH:
							((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, 0, Misc.StringToBytes("Aborted") );
							break;
						default:
							((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.End, result, Misc.StringToBytes(values[result + 1]));
							break;
					}
				_Waiting = false;
			}
			return result;
		}

		/// <summary>
		/// Creates fresh events and a thread for each call because a thread can be started only
		/// once and TearDown closes the events.
		/// </summary>
		private void Setup()
		{
			_Waiting=true;
			_LastMatch = null;
			result = NO_MATCH;
			_WaitResetEvent = new ResetEvent( false, false );
			_WaitForResponseEvent = new ResetEvent( false, false );
			_WaitThread = new Thread(new ThreadStart(this.WaitThreadStart));
			Platform.Threading.SetupThread( _WaitThread, "Wait thread" );
		}

		private void TearDown()
		{
			// RemoveSafely is used because the port may have closed and already dropped the
			// patterns.
			foreach (int handle in _Handles )
			{
				_Port.DataPacket.Packets.RemoveSafely( handle );
			}
			_WaitResetEvent.Close();
			_WaitForResponseEvent.Close();
		}

		internal void WaitThreadStart()
		{
			((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.ThreadStart, Platform.DLLImports.SafeGetCurrentThreadId(), "Wait start" );
			// A false return means neither a match nor a close arrived within _Timeout; a match or
			// close sets result before signalling.
			if (!_WaitResetEvent.WaitOne(_Timeout))
			{
				((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.Verbose, "Wait timed out");
				result = WAIT_TIMEOUT;
			}
			// Set event so thread interacting with the class knows that the method is complete
			_WaitForResponseEvent.Reset();
			_WaitForResponseEvent.Set();
		}
		#endregion
		#region Event Handlers
		private void _Port_DataPacketMatch(object sender, DataMatchEventArgs e)
		{
			//Got a data packet match.  See if it is one of the WaitFor's...
			if (this._Waiting && result == NO_MATCH)
			{
				for (int i=0; i<_Handles.Length; i++)
				{
					if (_Handles[i]==e.Handle )
					{
						// This is the one we want!!
						result=i;
						((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.Verbose, "Wait found a match");
						// stash the Match object to allow the requestor to obtain it...
						_LastMatch = e.Match;
						// Let the thread know we want it to stop...
						_WaitResetEvent.Set();
						return;
					}
				}
			}
		}

		private void _Port_PortClosing(object sender, EventArgs e)
		{
			// Let the thread know we want it to stop if Wait or SendAndWait are active.
			if (this._Waiting)
			{
				((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.Wait, DebugLogSubType.Verbose, "Wait terminating due to port closing");
				// Overrides any earlier match result, so a close that races with a match reports
				// aborted.
				result = WAIT_ABORTED;
				_WaitResetEvent.Set();
			}
		}
		#endregion
	}
}
