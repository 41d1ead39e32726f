using System;
using System.Text;
using System.Drawing.Design;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Text.RegularExpressions;

namespace DraraTix.TransPort
{	
	/// <summary>Holds collections of regular expressions and inspects the data coming in on the port, when a match is found the event DataPacketMatch is fired.</summary>
    [Serializable]
	[DesignerSerializer(typeof(DraraTix.TransPort.Design.DataMatchPacketSerializer), typeof(CodeDomSerializer))]
	public class DataMatchPacket : ICloneable
	{
		#region Data Packet
		/// <summary>Holds a regular expression with a user defined name.</summary>
		[Serializable]
		public class Packet
		{
			public Packet()
			{
			}

			internal Regex _regex = null;

			/// <summary>
			/// Buffer index where this packet's next scan starts. It moves past each match so the
			/// same text does not fire twice, and is shifted when the buffer is trimmed.
			/// </summary>
			internal int _lastMatch = 0;
			
			private DataMatchPacket _owner = null;

			internal Packet(DataMatchPacket owner)
			{
				_owner = owner;
			}

			internal DataMatchPacket Owner
			{
				get
				{
					return _owner;
				}
				set
				{
					_owner = value;
				}
			}

			internal bool _enabled = false;

			internal string _expression = "";

			internal RegexOptions _options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
		
			internal int _handle = 0;

			/// <summary>The handle assigned to this packet.</summary>
			public int Handle
			{
				get
				{
					return _handle;
				}
			}

			internal string _name = "";

			public string Name
			{
				get
				{
					return _name;
				}
				set
				{
					if (value == null || value.Length == 0 )
					{
						// Empty names are rejected with the same exception as null.
						throw new ArgumentNullException("Packet.Name cannot be null or an empty string.");
					}

					if (_name != value)
					{
						// Uniqueness is checked here only for owned packets; unowned packets are
						// checked when added to a collection.
						if (_owner != null)
						{
							_owner.CheckPacketName(value);
						}
						_name=value;
					}
				}
			}

			/// <summary>
			/// Skips validation and the uniqueness check; used for names produced by
			/// NextPacketName.
			/// </summary>
			internal void SetName (string name)
			{
				this._name = name;
			}

			[Description("Determines whether this Packet is enabled or not.")]
			public bool Enabled
			{
				get
				{
					return _enabled;
				}
				set
				{
					if (_enabled != value)
					{
						_enabled= value;
						if (_owner != null)
						{
							// Expression and Options call ToggleEnabled even without an owner;
							// this setter does not.
							ToggleEnabled();
						}
					}
				}
			}

			/// <summary>Toggles enabled status.</summary>
			internal void ToggleEnabled()
			{
				if (_enabled)
				{
					// _expression has already been changed by the Expression setter when this
					// throws.
					if (_expression == null || _expression.Length==0)
					{
						throw new ComPortException (ErrorCodes.InvalidDataPacket);
					}
					// Changing Expression or Options on an enabled packet recompiles the regex
					// here.
					_regex = new Regex (_expression, _options);
					
					if (_owner != null)
					{
						// Outside a match handler, scanning starts at the buffer end, so only data
						// arriving later is seen. Inside a handler, it starts just after the match
						// being handled.
						if (_owner._NextMatchPos < 0)
						{
							_lastMatch = _owner.dataPackets._buffer.Length;
						}
						else
						{
							_lastMatch = _owner._NextMatchPos;
						}
					}


					if (_owner != null && _owner._Port != null)
					{
						((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Enable, this.Handle, Misc.StringToBytes(_expression));
					}
				}
				else
				{
					// CheckBuffer reads _regex only for enabled packets.
					_regex = null;
					if (_owner != null && _owner._Port != null)
					{
						((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Disable, this.Handle);
					}
				}
			}
			[Description("A string representing the Regex pattern.")]
			[DefaultValue("")]
			public string Expression
			{
				get
				{
					return _expression;
				}
				set
				{
					if (_expression != value)
					{
						_expression = value;
						ToggleEnabled();
					}
				}
			}

			[Description("The RegexOptions applied to this expression.")]
			[Browsable(false)]
			[DefaultValue((RegexOptions.IgnoreCase | RegexOptions.Singleline))]
			public RegexOptions Options
			{
				get
				{
					return _options;
				}
				set
				{
					if (_options != value)
					{
						_options = value;
						ToggleEnabled();
					}
				}
			}

			public override string ToString()
			{
				return string.Format("{0}, {1}, {2}", _name, _expression, _enabled);
			}

		}
		#endregion

		#region Data Packet Collection

		
		[Serializable]
		public class DataPacketCollection : CollectionBase
		{

			private const string PACKET_NOT_FOUND="DataPacket not found";
			private const string NAMED_PACKET_EXISTS="Named packet {0} already exists";

			internal DataMatchPacket _owner = null;

			/// <summary>
			/// Incoming bytes are appended one char each, so lengths here are byte counts.
			/// </summary>
			internal StringBuilder _buffer = new StringBuilder( 512 * 6 );

			//maintained internally, but accessable as a collection.
			internal int _nextHandle = 1;
			
			#region Constructor & Resets

			
			internal DataPacketCollection(DataMatchPacket owner)
			{
				_owner = owner;
			}
			#endregion


			#region Properties
			[DesignerSerializationVisibility (DesignerSerializationVisibility.Content)] 
			public DataMatchPacket.Packet this [int handle]
			{
				get
				{
					return FindPacket(handle);
				}
				set
				{
					if (value == null)
					{
						throw new ArgumentNullException();
					}

					for(int i=0; i <Count; i++)
					{
						if (((DataMatchPacket.Packet)this.List[i]).Handle == handle)
						{
							value.Owner = _owner;
							value._handle = handle;
							this.List[i]= value;
							return;
						}
					}
					throw new ArgumentOutOfRangeException("Invalid handle");
				}
			}		
			[DesignerSerializationVisibility (DesignerSerializationVisibility.Content)] 
			public DataMatchPacket.Packet this [string name]
			{
				get
				{
					return FindPacket(name);
				}
			}

			/// <summary>The next handle to be assigned when a packet is added.</summary>
			public int NextHandle
			{
				get
				{
					return _nextHandle;
				}
			}

			public DataMatchPacket Owner
			{
				get
				{
					return _owner;
				}
				set
				{
					_owner = value;
				}
			}
			#endregion

			#region PROTECTED/PRIVATE METHODS AND EVENT HANDLERS
			internal void CheckPacketName(string name)
			{
				if (PacketExists(name))
				{
					throw new ArgumentException(String.Format(NAMED_PACKET_EXISTS, name));
				}
			}

			#endregion

			#region PUBLIC METHODS

			new public void Clear()
			{
				if (_owner != null)
				{
					((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Clear);
				}
				_nextHandle = 1;
				base.Clear();
			}

			internal DataMatchPacket.Packet FindPacket (int handle)
			{			
				for(int i=0; i <Count; i++)
				{
					if (((DataMatchPacket.Packet)this.List[i]).Handle == handle)
					{
						return (DataMatchPacket.Packet) this.List[i];
					}
				}
				// Throws rather than returning null when no packet has this handle.
				throw new IndexOutOfRangeException(PACKET_NOT_FOUND);
			}

			internal DataMatchPacket.Packet FindPacket (string name)
			{
				if (name == null || name.Length == 0)
				{
					
					throw new IndexOutOfRangeException(PACKET_NOT_FOUND);
				}
				
				for(int i=0; i <Count; i++)
				{
					if (((DataMatchPacket.Packet)this.List[i]).Name == name)
					{
						return (DataMatchPacket.Packet) this.List[i];
					}
				}
				throw new IndexOutOfRangeException(PACKET_NOT_FOUND);
			}
			

			/// <summary>
			/// Gives null past the end: WaitFor may remove a packet on another thread while
			/// CheckBuffer scans.
			/// </summary>
			internal DataMatchPacket.Packet GetPacketByIndex(int index)
			{
				lock (InnerList.SyncRoot)
					return index < Count ? (DataMatchPacket.Packet) this.List[index] : null;
			}

			/// <summary>Will return a unused packet name</summary>
			/// <returns></returns>
			public string NextPacketName()
			{
				// This gets called when a packets name has not been explicitly provided.
				string packetName = string.Format("Packet{0}", _nextHandle);
				// With _nextHandle 3 this tries "Packet3", then "Packet3_0", "Packet3_1" and so on
				// until the name is free.
				int i=0;
				while (PacketExists(packetName))
				{
					packetName = string.Format("Packet{0}_{1}", _nextHandle, i);
					i++;
				}
				return packetName;
			}

			public int Add(DataMatchPacket.Packet packet)
			{
				if (packet == null)
				{
					throw new ArgumentNullException();
				}

				packet.Owner = this._owner;
				
				if(Misc.HasValue(packet.Name))
				{
					CheckPacketName(packet.Name);
				}
				else 
				{
					packet.SetName (this.NextPacketName());
				}
				
				// Any handle the packet already had is overwritten.
				packet._handle = _nextHandle;
				_nextHandle++;

				if (packet._enabled && packet._regex == null)
				{
					packet.ToggleEnabled();
				}

				// A new packet only scans data that arrives after it is added.
				packet._lastMatch = _buffer.Length;
				this.List.Add(packet);
				
				// Logging through _owner._Port assumes the owner has a port set.
				if (_owner != null)
				{
					((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Add, packet.Handle, packet.Name);
				}
				return packet.Handle;
			}


			public int Add(string expression)
			{
				Packet p = new Packet(_owner);
				p._expression = expression;
				p._enabled = false;
				return this.Add(p);

			}

			public int Add(string expression, bool enabled)
			{
				Packet p = new Packet(_owner);
				p._expression = expression;
				// Added disabled and enabled afterwards, so the handle is assigned before
				// ToggleEnabled logs it.
				p._enabled = false;

				this.Add(p);

				p.Enabled = enabled;
				return p.Handle;
			}

			public int Add(string name, string expression, bool enabled)
			{
				Packet p = new Packet(_owner);
				// Add checks the name, or gives an empty one a generated name.
				p.SetName(name);
				p._expression = expression;
				p._enabled = false;

				this.Add(p);

				p.Enabled = enabled;
				return p.Handle;
			}

			public void Remove(int handle)
			{
				for(int i=0; i <Count; i++)
				{
					if (this.List[i] != null && ((DataMatchPacket.Packet)this.List[i]).Handle == handle)
					{	
						if (_owner != null)
						{
							((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, handle);
						}

						this.List.RemoveAt(i);
						return;
					}
				}
				throw new IndexOutOfRangeException(PACKET_NOT_FOUND);
			}

			public void Remove(string name)
			{
				for(int i=0; i <Count; i++)
				{
					if (this.List[i] != null)
					{
						Packet p = ((DataMatchPacket.Packet)this.List[i]);
					
						if (p.Name.Equals(name))
						{
							if (_owner != null)
							{
								((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, p.Handle, p.Name);
							}

							this.List.RemoveAt(i);
							return;
						}
					}
				}
				throw new IndexOutOfRangeException(PACKET_NOT_FOUND);
			}

			#region Internal RemoveSafely    This is used when a DataMatchPacket calls Disable(Handle) If removing a one time packet, this must be called otherwise it will throw an exception.
			/// <summary>
			/// By-passes the delegate / callback. Ment to be used as a cleanup mechanism, eg when passing a "current packet set" of packet handles to a sent by header that expires after the first match, the current packet set needs to be cleaned up the next time a sent by header is sent, to remove the "expired packet". 
			/// </summary>
			/// <param name="handle"></param>
			protected internal void RemoveSafely(int handle)
			{
				for(int i=0; i <Count; i++)
				{
					if (this.List[i] != null && ((DataMatchPacket.Packet)this.List[i]).Handle == handle)
					{	
						
						if (_owner != null)
						{
							((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, handle);
						}

						lock (InnerList.SyncRoot)
							this.List.RemoveAt(i);
						return;
					}
				}
				((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, handle, "RemoveSafely: Could not find handle");
			}
			#endregion

			public bool PacketExists(int handle)
			{
				foreach(Packet p in this.List)
				{
					if (p.Handle == handle)
					{
						return true;
					}
				}
				return false;
			}

			public bool PacketExists(string name)
			{
				foreach(Packet p in this.List)
				{
					if (p.Name == name)
					{
						return true;
					}
				}
				return false;
			}


			public bool Enable (int handle)
			{
				Packet p = FindPacket(handle);
				if (p != null)
				{
					p.Enabled = true;
					// Overrides the start position set by ToggleEnabled. This runs even if the
					// packet was already enabled, so unscanned buffered data is skipped.
					p._lastMatch=_buffer.Length;					
					return true;
				}
				return false;
			}

			public bool Enable (string name)
			{
				Packet p = FindPacket(name);
				if (p != null)
				{
					p.Enabled = true;
					p._lastMatch=_buffer.Length;
					return true;
				}
				return false;
			}

			public void EnableAll()
			{
				foreach(Packet p in this.List)
				{
					p.Enabled = true;
					p._lastMatch=_buffer.Length;
				}
			}

			public bool Disable (int handle)
			{
				Packet p = FindPacket(handle);
				if (p != null)
				{
					p.Enabled = false;
					return true;
				}
				return false;
			}

			public bool Disable (string name)
			{
				Packet p = FindPacket(name);
				if (p != null)
				{
					p.Enabled = false;
					return true;
				}
				return false;
			}

			public void DisableAll()
			{
				foreach(Packet p in this.List)
				{
					p.Enabled = false;
				}
			}
	

			public void SetOptions(int handle, RegexOptions options)
			{
				FindPacket(handle).Options = options;
			}

			public void SetOptions(string name, RegexOptions options)
			{
				FindPacket(name).Options = options;
			}

			public RegexOptions GetOptions(int handle)
			{
				return FindPacket(handle).Options;
			}

			public RegexOptions GetOptions(string name)
			{
				return FindPacket(name).Options;
			}

			#endregion
		}

		#endregion

		internal DataMatchPacket()
		{
			dataPackets = new DataPacketCollection(this);
		}

		private IPort _Port=null;

		public DataMatchPacket(IPort port) : this()
		{
			SetPort(port);
		}

		internal DataPacketCollection dataPackets = null;

		private bool _PortIsOpen = false;
		private void _Port_PortOpenClose(object sender, PortOpenCloseEventArgs e)
		{
			//clear the buffer on every packet. (just like we would do if we were disabling all packets) and we dont want false matches.
			if (e.Open)
			{
				foreach(DataMatchPacket.Packet p in Packets)
				{
					p._lastMatch = 0;
				}
				Packets._buffer = new StringBuilder (3072);
			}
			// CheckBuffer reads this flag to stop scanning once a match handler closes the port.
			_PortIsOpen = e.Open;
		}		

		private void _Port_DataAvail(object sender, DataAvailEventArgs e)
		{
			AddToBuffer (e.Data());
		}

		[Description("The size of the DataMatchPacket's internal buffer."), DefaultValue(1024)]
		public int BufferSize
		{
			get
			{
				// _BufferSize holds the requested size plus a 1024-char trim margin. For example,
				// 4096 is stored as 5120. Values below 1024 become 1024, stored as the default
				// 2048.
				return _BufferSize -1024;
			}
			set
			{
				if (value < 1024)
				{
					//this gives us room to back track 1024 bytes on each check
					value = 1024;
				}
				
				_BufferSize = value  + 1024;	


				// Resizing discards buffered data and restarts every packet at 0.
				dataPackets._buffer.Length = 0;
				foreach (DataMatchPacket.Packet p in dataPackets)
				{
					p._lastMatch = 0;
				}

			}
		}

		protected bool ShouldSerializeBufferSize()
		{
			return ! (BufferSize == 1024);
		}

		private int _BufferSize = 2048;


		internal int _NextMatchPos = -1; //when this is greater or equal to 0, this indicates to the regular expression where to start the next match


		[DesignerSerializationVisibility (DesignerSerializationVisibility.Content)]
		[Editor(typeof(DraraTix.TransPort.Design.DataPacketEditor)	, typeof(UITypeEditor)) ]  
		public DataPacketCollection Packets
		{
			get
			{
				return dataPackets;
			}
		}

		internal void AddToBuffer( string s)
		{
			if (dataPackets.Count == 0)
			{
				// With no packets, incoming data is not buffered at all.
				return;
			}

			dataPackets._buffer.Append(s);
			// Trimming runs before scanning so the positions CheckBuffer uses are already
			// adjusted.
			CheckBufferSize();
			CheckBuffer();
		}
		internal void AddToBuffer (byte[] bytes)
		{
			if (dataPackets.Count == 0)
			{
				return;
			}
			for (int i=0; i < bytes.Length; i++)
			{
				// Each byte becomes one char of value 0 to 255, keeping buffer indices equal to
				// byte offsets.
				dataPackets._buffer.Append ((char) bytes[i]);
			}

			CheckBufferSize();
			CheckBuffer();
		}



		/// <summary>Call it when the beginning of a packet match occurs, and when the end of the match ocurs call EndDataPacketMatch
		/// this will cause subsequent packets to scan from this point for a match. <B>ONLY</b> call from within event handler.</summary>
		/// <param name="m"></param>
		private void BeginDataPacketMatch(Match m)
		{
			_NextMatchPos = m.Index + m.Length;
		}


		/// <summary>Call when the data packet has been totally processed, <b>ONLY</b> call from within event handler.</summary>
		private void EndDataPacketMatch()
		{
			_NextMatchPos = -1;
		}

		internal bool CheckBuffer()
		{
			if (dataPackets.Count == 0)
			{
				return false;
			}

			bool AnyMatch=false;

			string str = dataPackets._buffer.ToString();
			// pNum advances when a packet finds no match or an empty one at the end, so one packet
			// can fire several times on one chunk, each scan starting after its previous match.
			int pNum = 0;
			while (pNum < dataPackets.Count)
			{
				DataMatchPacket.Packet p = dataPackets.GetPacketByIndex(pNum);
				if (p == null)
				{
				}
				else
				{
					// Another thread may be enabling or disabling the packet: its regex is read
					// once, and a packet whose regex is not compiled yet is passed over.
					Regex regex = p._regex;
					if (p._enabled && regex != null)
					{
						// Keeps the start index within the string, since Regex.Match throws past
						// the end.
						if (p._lastMatch > str.Length)
						{
							p._lastMatch = str.Length -1;
						}
						
						Match theMatch = regex.Match(str, p._lastMatch);

						if (theMatch.Success)
						{
							AnyMatch = true;
							p._lastMatch = theMatch.Index + theMatch.Length;
							if (theMatch.Length == 0 && theMatch.Index < str.Length)
							{
								p._lastMatch++;
							}
							((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Match, p.Handle, Misc.StringToBytes (theMatch.Value));
							// _NextMatchPos is non-negative only while the handler runs, so
							// packets enabled inside it start after this match.
							BeginDataPacketMatch (theMatch);
							_Port.DoDataPacketMatch (new DataMatchEventArgs( ref p, p.Handle, theMatch));
							EndDataPacketMatch();
							if (theMatch.Length == 0 && theMatch.Index >= str.Length)
							{
								pNum++;
							}

						}
						else
						{
							pNum++;
							//ONLY increment the packet number if we did not find a match, since a packet may be in the list multiple times to match duplicate strings.
						}
					}
					else
					{
						pNum++;
					}
				}
				/*If the method that is fired in response to our event in the above for loop calls a close, the _lastMatch1 for the port will be cleared, but the local variable l here will not be updated to reflect this and it should return know.*/
				if (!this._PortIsOpen)
				{
					// i think we should break here as the eventhandler for the match will clear the buffer which will throw off evaluating the remaining match packets.
					break;
				}
			}//while
			return AnyMatch;

		} //void CheckBuffer

		private void CheckBufferSize()
		{
			//when our buffer throws above bufferSize, we copy the last 1024 bytes to the new buffer
			//and we adjust the indicies (the start of the buffer index)
			// _buffer.Length should never be greater than  _BufferSize, since we copy old buffer first.
			while (dataPackets._buffer.Length > _BufferSize)
			{
				
				// Drops the first 1024 chars. With _BufferSize 2048 and length 2100, 1076 chars
				// remain; a _lastMatch of 1500 becomes 476, and 800 becomes 0.
				string restToAdd = dataPackets._buffer.ToString().Substring (1024);				

				dataPackets._buffer = new StringBuilder ( restToAdd , _BufferSize);
				foreach (DataMatchPacket.Packet p in dataPackets)
				{
					p._lastMatch = (p._lastMatch < 1024) ? 0 : (p._lastMatch - 1024);
				}
			} 
		}

		//cloning a data packet list can cause problems, since were copying the regex objects, once the packet has
		//been enabled, may be a good idea to clone the collection prior to the first Packet.Enable() 
		public object Clone()
		{
			// The clone starts on the same port; a cloned port moves it to itself with SetPort.
			DataMatchPacket n = new DataMatchPacket(_Port);
			Packet toCopy;
			foreach (Packet p in dataPackets)
			{
				// Each copy is owned by the clone, so the Enabled setter compiles its regex there.
				toCopy = new Packet(n);		
				toCopy._expression = String.Copy(p._expression);
				toCopy._options = p._options;
				toCopy.SetName(p._name);
				toCopy.Enabled = p._enabled; 
				n.dataPackets.Add(toCopy);
				//copy the handle afterwards to ensure its not overwritten by Add()
				toCopy._handle = p._handle;
			}
			n.dataPackets._nextHandle = dataPackets._nextHandle;
			// The BufferSize setter also clears the clone's buffer and resets every packet's start
			// position.
			n.BufferSize = BufferSize;
			return n;
		}

		internal void PortClosing()
		{
			if (_Port != null)
			{
				_Port.DataAvail -= new DataAvailEventHandler(_Port_DataAvail);
			}
			// A scan still in progress sees this and stops after the current packet.
			_PortIsOpen = false;
		}
		internal void PortOpening()
		{
			// The buffer and positions are reset before subscribing, so the first data lands in an
			// empty buffer.
			foreach(DataMatchPacket.Packet p in Packets)
			{
				p._lastMatch = 0;
			}
			Packets._buffer = new StringBuilder (3072);	

			if (_Port != null)
			{
				_Port.DataAvail += new DataAvailEventHandler(_Port_DataAvail);
			}
			_PortIsOpen = true;

		}

		internal void SetPort(IPort port)
		{
			_Port=port;
		}
	
		#region PROTECTED/PRIVATE METHODS AND EVENT HANDLERS
		
		internal void CheckPacketName(string name)
		{
			Packets.CheckPacketName(name);
		}
		#endregion

	}// class DataPacket

}//namespace
