/*
 * Matches text arriving from a port against a set of regular expressions and raises an event for
 * each match. Received bytes are appended to a buffer owned by the packet collection.
 * CheckBufferSize drops the oldest 1024 characters once the buffer grows too long. CheckBuffer
 * then runs each enabled packet's regex from that packet's saved position and moves the position
 * past every match. PortOpening resets the positions and the buffer and subscribes to DataAvail,
 * PortClosing unsubscribes, and matching stops while the port is not marked open.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace DraraTix.TransPort
{

	public class DataMatchPacket : ICloneable
	{
		/// <summary>
		/// Number of characters discarded from the front of the buffer on overflow; the same amount
		/// is added to the public BufferSize to get the internal limit.
		/// </summary>
		private const int CLEAR_BUF_SIZE = 1024;
		private const int DEFAULT_BUFFER_SIZE = 2048;

		private IPort _Port;
		private bool _PortIsOpen;
	internal DataPacketCollection dataPackets;
		/// <summary>
		/// Holds -1 when no match is being reported; otherwise it holds the index just past the
		/// match currently handed to the event.
		/// </summary>
		internal int _NextMatchPos = -1;
	/// <summary>
	/// The internal limit is stored as the public BufferSize plus 1024, so the default of 2048
	/// shows as a BufferSize of 1024.
	/// </summary>
	private int _BufferSize = 2048;


		#region Constructors

	internal DataMatchPacket():base()
	{
		dataPackets = new DataPacketCollection(this);
	}

		public DataMatchPacket(IPort port) : this() { SetPort(port); }


		#endregion

		#region event handlers

		private void _Port_PortOpenClose(object sender, PortOpenCloseEventArgs e)
		{
			if (e.Open)
			{
				foreach(Packet p in this.Packets) p._lastMatch = 0;
				Packets._buffer = new StringBuilder(CLEAR_BUF_SIZE + DEFAULT_BUFFER_SIZE);
			}
			this._PortIsOpen = e.Open;
		}



		private void _Port_DataAvail(object sender, DataAvailEventArgs e)
		{
			AddToBuffer(e.Data());
		}


		#endregion

		#region properties
		/// <summary>
		/// Values under 1024 become 1024, so setting 500 stores 2048 internally. Any set empties
		/// the buffer and rewinds all packets, so unmatched data is lost.
		/// </summary>
		[DefaultValue(2048 - 1024)]
		public int BufferSize
		{
			get { return _BufferSize - 1024; }
			set
			{
				if (value < 1024) value = 1024;
				_BufferSize = value + 1024;
				dataPackets._buffer.Length = 0;
				foreach(Packet p in dataPackets) p._lastMatch = 0;
			}
		}

		protected bool ShouldSerializeBufferSize()
		{
			return BufferSize != DEFAULT_BUFFER_SIZE - CLEAR_BUF_SIZE;
		}


		public DataPacketCollection Packets { get { return dataPackets; } }

		#endregion

		#region private/internal methods
		/// <summary>
		/// With no packets the text is discarded rather than buffered. Trimming runs before
		/// matching, so the positions are already shifted when the regexes run.
		/// </summary>
		internal void AddToBuffer(string s)
		{
			if (dataPackets.Count == 0) return;

			dataPackets._buffer.Append(s);
			CheckBufferSize();
			CheckBuffer();
		}


		internal void AddToBuffer(byte[] bytes)
		{
			if (dataPackets.Count == 0) return;

			for (int i = 0; i < bytes.Length; i++)
			{
				dataPackets._buffer.Append( (char)bytes[i]);
			}
			
			CheckBufferSize();
			CheckBuffer();
		}



		private void BeginDataPacketMatch(Match m)
		{
			_NextMatchPos = m.Index+m.Length;
		}

		private void EndDataPacketMatch()
		{
			_NextMatchPos = -1;
		}

		/// <summary>
		/// Works on a snapshot of the buffer, so text appended during a handler is only seen on the
		/// next call. The index moves to the next packet only when the current one fails, is
		/// disabled, or makes an empty match at the end. A packet that matches is tried again from
		/// its new position, so all of its matches are reported in order before the next packet
		/// runs. Returns true if anything matched.
		/// </summary>
		internal bool CheckBuffer()
		{
			if (dataPackets.Count == 0) return false;
			bool match = false;
			string s;
			s = dataPackets._buffer.ToString();

			Packet p;

			int i = 0;
			while (i < dataPackets.Count)
			{
				if ( dataPackets.GetPacketByIndex(i) != null)
				{
					p = dataPackets.GetPacketByIndex(i);
					if ( p._enabled)
					{
						// A position past the end, left over from a longer buffer, is pulled back
						// to the last character: with 10 characters and position 12, the search
						// starts at 9.
						if (p._lastMatch > s.Length) p._lastMatch = s.Length -1;

						Match m = p._regex.Match(s, p._lastMatch);
						if (m.Success)
						{
							match = true;
							// The next search starts right after this match, so "OK" found at
							// index 5 moves the position to 7.
							p._lastMatch = m.Index + m.Length;
							// An empty match steps one place on, and at the end of the text the
							// scan moves to the next packet.
							if (m.Length == 0 && m.Index < s.Length) p._lastMatch++;
							_Port.Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Match, p.Handle, Misc.StringToBytes(m.Value));
							// _NextMatchPos is set only for the duration of the event, so
							// ToggleEnabled starts any packet enabled inside the handler just past
							// this match rather than at the buffer end.
							BeginDataPacketMatch (m);
							_Port.DoDataPacketMatch(new DataMatchEventArgs(ref p, p.Handle, m ));
							EndDataPacketMatch();					
							if (m.Length == 0 && m.Index >= s.Length) i++;
						}
						else i++;
					}
					else i++;
				}

				// Checked after every step, so a handler that closes the port stops the scan at
				// once.
				if (!(this._PortIsOpen)) break;
			}
			return match;
		}


		/// <summary>
		/// Removes only one 1024-character block per call. With the default limit of 2048 and 2100
		/// characters buffered, 1076 remain. A packet at position 1500 moves to 476, while one at
		/// 800 drops to 0 and rescans from the start of what is left.
		/// </summary>
		private void CheckBufferSize()
		{
			if (dataPackets._buffer.Length > _BufferSize )
			{
				string s = dataPackets._buffer.ToString().Substring(CLEAR_BUF_SIZE);
				dataPackets._buffer = new StringBuilder( s, _BufferSize );
				foreach(Packet p in dataPackets)
					p._lastMatch = p._lastMatch < CLEAR_BUF_SIZE ? 0 : p._lastMatch - CLEAR_BUF_SIZE;
			}
		}


		internal void CheckPacketName(string name) { Packets.CheckPacketName(name); }

		/// <summary>
		/// The copy shares the same port and takes each packet's name, expression, options, enabled
		/// state and handle, but not the buffer or the scan positions. The handle is written after
		/// Add because Add assigns a fresh one. Assigning BufferSize last empties the new buffer
		/// and rewinds every packet.
		/// </summary>
		public object Clone()
		{
			DataMatchPacket dmp = new DataMatchPacket(_Port);

			Packet pNew;
			foreach(Packet p in this.dataPackets)
			{
				pNew = new Packet(dmp);
				pNew._expression = string.Copy(p._expression);
				pNew._options = p._options;
				pNew.SetName(p._name);
				pNew.Enabled = p._enabled;
				dmp.dataPackets.Add(pNew);
				pNew._handle = p._handle;
			}
			dmp.dataPackets._nextHandle = dataPackets._nextHandle;
			dmp.BufferSize = this.BufferSize;
			return dmp;
		}


		internal void PortClosing()
		{
			if (_Port != null) _Port.DataAvail -= new DataAvailEventHandler(_Port_DataAvail);
			_PortIsOpen = false;
		}

		/// <summary>
		/// The buffer is replaced and the positions are reset before the handler is attached, so no
		/// received data lands in the old buffer.
		/// </summary>
		internal void PortOpening()
		{
			foreach(Packet p in this.Packets) p._lastMatch = 0;
			Packets._buffer = new StringBuilder(CLEAR_BUF_SIZE + DEFAULT_BUFFER_SIZE);

			if (_Port != null) _Port.DataAvail += new DataAvailEventHandler(_Port_DataAvail);
			_PortIsOpen = true;
		}

		private void SetPort(IPort port) { _Port = port; }

		#endregion

		/// <summary>
		/// One regex rule. _regex is built by ToggleEnabled only while the rule is enabled, and
		/// _lastMatch is the buffer index where its next search begins.
		/// </summary>
		public class Packet 
		{
			internal Regex _regex;	// compiled form of expression

			internal int _lastMatch;
			private DataMatchPacket _owner;
			internal bool _enabled;
			internal int _handle;
			
			internal string _expression = "";
			internal RegexOptions _options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
			internal string _name = "";

			public Packet() 
			{
			}

			internal Packet(DataMatchPacket owner) { _owner = owner;}

			internal DataMatchPacket Owner
			{
				get {return _owner;}
				set {_owner = value;}
			}

			/// <summary>
			/// A null or empty name throws. An unchanged name skips the duplicate check, so a
			/// packet never collides with itself, and only a packet with an owner is checked
			/// against its collection.
			/// </summary>
			public string Name
			{
				get { return _name; }
				set
				{
					if (value == null  ||  value.Length == 0 )
						throw new ArgumentNullException("Packet.Name cannot be null or an empty string.");

					if (_name != value )
					{
						if (_owner != null)
							_owner.CheckPacketName(value);
						_name = value;
					}
				}
			}

			/// <summary>
			/// Without an owner only the flag changes, and no regex is compiled here.
			/// </summary>
			public bool Enabled
			{
				get { return _enabled; }
				set 
				{ 
					if (_enabled != value)
					{
						_enabled = value;
						if (_owner != null) ToggleEnabled();
					}
				}
			}


			[DefaultValue("")]
			public string Expression
			{
				get { return _expression; }
				// Runs ToggleEnabled even without an owner, so an enabled packet recompiles its
				// regex and restarts its position. An empty value on an enabled packet throws, but
				// the new value has already been stored.
				set 
				{
					if (_expression != value)
					{
						_expression = value;
						ToggleEnabled();
					}
				}
			}


			[DefaultValue( RegexOptions.IgnoreCase | RegexOptions.Singleline )]
			public RegexOptions Options
			{
				get { return _options; }
				set 
				{
						if (_options != value)
						{
							_options = value;
							ToggleEnabled();
						}
				}
			}

			public int Handle { get { return _handle; } }

	
			#region internal methods
			internal void SetName(string name)
			{
				_name = name;
			}

			/// <summary>
			/// Brings the compiled regex in line with the enabled flag. When enabling, the start
			/// position is 0 without an owner. When no match is being reported, it is the buffer
			/// end, so only later data is searched. During a handler, it is just past the current
			/// match.
			/// </summary>
			internal void ToggleEnabled()
			{
				if (_enabled)
				{
					if ( _expression == null || _expression.Length == 0)
						throw new ComPortException(ErrorCodes.InvalidDataPacket);

					_regex = new Regex( _expression, _options );
					if (_owner == null)
						_lastMatch = 0;
					else if (_owner._NextMatchPos < 0)
						_lastMatch = _owner.dataPackets._buffer.Length;
					else
						_lastMatch = _owner._NextMatchPos;
					if (_owner != null && _owner._Port != null)
						_owner._Port.Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Enable, Handle, Misc.StringToBytes(_expression));
				}
				else
				{
					_regex = null;	
					if (_owner != null && _owner._Port != null)
						_owner._Port.Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Disable, Handle);
				}
			}
			#endregion

			public override string ToString()
			{
				return string.Format("{0}, {1}, {2}", _name, _expression, _enabled);
			}
		}

		/// <summary>
		/// Keeps packets in insertion order, owns the shared receive buffer, and hands out handles
		/// starting from 1, one more per Add. Clear resets the counter, so handles can repeat after
		/// a clear.
		/// </summary>
		public class DataPacketCollection : CollectionBase
		{
			private const string PACKET_NOT_FOUND = "DataPacket not found";
			private const string NAMED_PACKET_EXISTS = "Named packet {0} already exists";

			internal DataMatchPacket _owner;
			internal StringBuilder _buffer = new StringBuilder( CLEAR_BUF_SIZE + DEFAULT_BUFFER_SIZE );
			internal int _nextHandle = 1;

			internal DataPacketCollection(DataMatchPacket owner) { _owner = owner; }

			

			/// <summary>
			/// Indexed by handle, not position. The setter puts the new packet where the old one
			/// was and leaves the new packet's handle unchanged.
			/// </summary>
			public Packet this [ int handle ]
			{
				get { return FindPacket(handle); }
				set
				{
					if (value == null) throw new ArgumentNullException();
					for (int i = 0; i < Count; i++)
					{
						if (((Packet)List[i]).Handle == handle)
						{
							List[i] = value;
							return;
						}
					}
					throw new ArgumentOutOfRangeException("Invalid handle");
				}
			}

			public Packet this [ string name ]
			{
				get { return FindPacket(name); }
			}

			public int NextHandle { get { return _nextHandle; } }

			public DataMatchPacket Owner 
			{
				get { return _owner; } 
				set { _owner = value; }
			}

			internal void CheckPacketName( string name)
			{
				if ( PacketExists(name) )
					throw new ArgumentException( string.Format( NAMED_PACKET_EXISTS, name) );
			}


			/// <summary>
			/// Declared new, so the logging and handle reset run only when called through this
			/// type. A collection with an owner needs that owner's port to be set.
			/// </summary>
			new public void Clear()
			{
				if (_owner != null)
					_owner._Port.Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Clear);
				_nextHandle = 1;
				base.Clear();
			}



			internal Packet FindPacket( int handle )
			{
				for(int i = 0; i < Count; i++)
				{
					if (((Packet)List[i]).Handle == handle) 
						return (Packet)List[i];
				}
				throw new IndexOutOfRangeException( PACKET_NOT_FOUND );
			}



			internal Packet FindPacket(string name)
			{
				if ( name == null || name.Length == 0)
					throw new IndexOutOfRangeException( PACKET_NOT_FOUND );

				for(int i = 0; i < Count; i++)
				{
					if (((Packet)List[i]).Name == name) 
						return (Packet)List[i];
				}
				throw new IndexOutOfRangeException ( PACKET_NOT_FOUND);
			}



			internal Packet GetPacketByIndex(int index)
			{
				return (Packet)List[index];
			}

			/// <summary>
			/// Appends a counter while the name is taken: with _nextHandle at 3 and "Packet3" in
			/// use, it tries "Packet3_0", then "Packet3_1".
			/// </summary>
			public string NextPacketName()
			{
				string s = string.Format("Packet{0}",_nextHandle);
				int i = 0;
				while( PacketExists(s) )
				{
					s = string.Format("Packet{0}_{1}",_nextHandle,i);
					i++;
				}
				
				return s;
			}

			/// <summary>
			/// Takes ownership of the packet, validates or generates its name, and gives it the
			/// next handle. It starts the packet's scan at the current buffer end so earlier data
			/// is never matched. The regex is not compiled here.
			/// </summary>
			public int Add(Packet packet)
			{
				if (packet == null) throw new ArgumentNullException();
				packet.Owner = _owner;
				if ( Misc.HasValue(packet.Name) )
					CheckPacketName(packet.Name);
				else
					packet.SetName(NextPacketName());
				packet._handle = _nextHandle;
				_nextHandle++;
				packet._lastMatch = _buffer.Length;
				List.Add( packet );
				if (_owner != null)
					_owner._Port.Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Add, packet.Handle, packet.Name);
				return packet.Handle;
			}

			public int Add(string expression)
			{
				Packet p = new Packet(_owner);
				p._expression = expression;
				p._enabled = false;
				return this.Add(p);
			}


			/// <summary>
			/// The packet is added disabled first, so the Enabled setter then runs with the owner
			/// and handle in place, compiling the regex and logging. An empty expression with
			/// enabled set to true throws after the packet is already in the list.
			/// </summary>
			public int Add(string expression, bool enabled)
			{
				Packet p = new Packet(_owner);
				p._expression = expression;
				p._enabled = false;
				this.Add(p);
				p.Enabled = enabled;
				return p.Handle;
			}

			public int Add(string name, string expression, bool enabled)
			{
				Packet p = new Packet(_owner);
				p.Name = name;
				p._expression = expression;
				p._enabled = false;
				this.Add(p);
				p.Enabled = enabled;
				return p.Handle;
			}

			public void Remove(int handle)
			{
				for(int i = 0; i < Count; i++)
				{
					if (List[i] != null && ((Packet)List[i]).Handle == handle)
					{
						if (_owner != null)
							_owner._Port.Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, handle);
						List.RemoveAt(i);
						return;
					}
				}
				throw new IndexOutOfRangeException( PACKET_NOT_FOUND );
			}

			public void Remove(string name)
			{
				for(int i = 0; i < Count; i++)
				{
					if ( List[i] != null )
					{
						Packet p = (Packet)List[i];
						if ( p.Name.Equals(name) )
						{
							if (_owner != null)
								_owner._Port.Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, p.Handle, p.Name);
							List.RemoveAt(i);
							return;
						}
					}
				}
				throw new IndexOutOfRangeException( PACKET_NOT_FOUND );
			}

			/// <summary>
			/// Logs instead of throwing when the handle is absent; that log call needs an owner
			/// with a port.
			/// </summary>
			protected internal void RemoveSafely(int handle)
			{
				for(int i = 0; i < Count; i++)
				{
					if (List[i] != null && ((Packet)List[i]).Handle == handle)
					{
						if (_owner != null)
							_owner._Port.Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, handle);
						List.RemoveAt(i);
						return;
					}
				}
				_owner._Port.Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, handle, "RemoveSafely: Could not find handle");				
			}


			public bool PacketExists(int handle)
			{
				foreach (Packet p in this.List)
				{
					if (p.Handle == handle) return true;
				}
				return false;
			}


			public bool PacketExists(string name)
			{
				foreach (Packet p in this.List)
				{
					if (p.Name == name) return true;
				}
				return false;
			}


			/// <summary>
			/// Sets the position to the buffer end after the Enabled setter runs. This overrides
			/// any position ToggleEnabled chose and also applies when the packet was already
			/// enabled, so buffered text is skipped.
			/// </summary>
			public bool Enable(int handle)
			{
				Packet p = FindPacket(handle);
				if ( p != null)
				{
					p.Enabled = true;
					p._lastMatch = _buffer.Length;
					return true;
				}
				else return false;
			}


			public bool Enable(string name)
			{
				Packet p = FindPacket(name);
				if ( p != null)
				{
					p.Enabled = true;
					p._lastMatch = _buffer.Length;
					return true;
				}
				else return false;
			}


			public void EnableAll()
			{
				foreach (Packet p in this.List)
				{
					p.Enabled = true;
					p._lastMatch = _buffer.Length;
				}
			}



			public bool Disable(int handle)
			{
				Packet p = FindPacket(handle);
				if ( p != null)
				{
					p.Enabled = false;
					return true;
				}
				else return false;
			}


			public bool Disable(string name)
			{
				Packet p = FindPacket(name);
				if ( p != null)
				{
					p.Enabled = false;
					return true;
				}
				else return false;
			}

			public void DisableAll()
			{
				foreach (Packet p in this.List) p.Enabled = false;
			}

			public void SetOptions(int handle, RegexOptions options)
			{
				this.FindPacket(handle).Options = options;
			}

			public void SetOptions(string name, RegexOptions options)
			{
				this.FindPacket(name).Options = options;
			}

			public RegexOptions GetOptions(int handle)
			{
				return this.FindPacket(handle).Options;
			}

			public RegexOptions GetOptions(string name)
			{
				return this.FindPacket(name).Options;
			}
	
		}

	}

}
