using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Design;


namespace DraraTix.TransPort
{
	/// <summary>
	/// The DataMatchPacket class holds a Collection of DataPatternMatch objects, and manages the regular expression engine
	/// </summary>
    [Serializable(), DesignerSerializer("DraraTix.TransPort.Design.DataMatchPacketSerializer, TransPort.Design, Version=3.0.0.0, PublicKeyToken=4bc5eb9a373f42a1", "System.ComponentModel.Design.Serialization.CodeDomSerializer")]
	public class DataMatchPacket : ICloneable
	{
		#region public class DataMatchPacket.Packet
		/// <summary>
		/// DataMatchPacket.Packet holds the data for one Reg Expression Matching section
		/// </summary>
		[Serializable()]
		public class Packet
		{
			internal Regex			_regex = null;
			internal int			_lastMatch = 0;
			private DataMatchPacket	_owner = null;
			internal bool			_enabled = false;
			internal string			_expression = "";
			internal RegexOptions	_options = RegexOptions.Singleline|RegexOptions.IgnoreCase;
			internal int			_handle = 0;
			internal string			_name = "";

			/// <summary>
			/// Initializes a new instance of the DataMatchPacket.Packet class that is empty.
			/// </summary>
			public Packet()
			{
			}
			/// <summary>
			/// Initializes a new instance of the DataMatchPacket.Packet class that is owned by the specified instance of DataMatchPacket.  
			/// </summary>
			/// <param name="owner">The DataMatchPacket that will own this Packet</param>
			internal Packet(DataMatchPacket owner)
			{
				_owner = owner;
			}

			internal DataMatchPacket Owner
			{
				get { return _owner; }
				set { _owner = value; }
			}

			/// <summary>
			/// The name of this DataPacket.  If the Name is not manually set the Packetpremade will be incrementially assigned.  Modifying the Name at the collection level allows you to assign names based on order of creation.
			/// </summary>
			public string Name
			{
				get 
				{
					return _name;
				}
				set 
				{
					// Empty names are refused as well as null ones.
					if (value==null || value.Length==0)
						throw new System.ArgumentNullException("Packet.Name cannot be null or an empty string.");

					if (_name != value)
					{
						// Uniqueness is checked only for a packet attached to an owner; setting
						// the current name again skips the check.
						if (_owner!=null)
							_owner.CheckPacketName(value);

						_name = value;
					}
				}
			}

			/// <summary>
			/// Boolean value indicating state of this DataPacket - enabled or disabled
			/// </summary>
			[Description("Determines whether this Packet is enabled or not.")]
			public bool Enabled 
			{
				get 
				{
					return _enabled; 
				}
				set 
				{
					if(_enabled != value)
					{
						_enabled = value;
					
						if(_owner != null || Misc.HasValue(_expression))
							ToggleEnabled();
					}
				}
			}

			/// <summary>
			/// The Regular Expression for the DataMatch
			/// </summary>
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
					if(_expression != value)
					{
						_expression = value;
						// Rebuilds the regex (or clears it when disabled) and resets the search
						// start.
						ToggleEnabled();
					}
				}
			}

			/// <summary>
			/// RegexOptions to be applied for the Regular Expression
			/// </summary>
			[Description("The RegexOptions applied to this expression.")]
			[Browsable(false)]
			[DefaultValue(RegexOptions.Singleline|RegexOptions.IgnoreCase)]
			public RegexOptions Options 
			{
				get 
				{
					return _options; 
				}
				set 
				{
					if(_options != value)
					{
						_options = value;
						// Options only take effect through a new Regex, so the pattern is rebuilt
						// here.
						ToggleEnabled();
					}
				}
			}

			/// <summary>
			/// The numeric handle associated with this DataPacket.  Read Only.  Managed at the collection level.
			/// </summary>
			public int Handle 
			{
				get { return _handle; }
			}


			internal void SetName(string name)
			{
				_name = name;
			}
			/// <summary>
			/// internal method to enable or disable the DataMatchPacket
			/// </summary>
			internal void ToggleEnabled()
			{
				if (_enabled)
				{
					// An enabled packet needs a non-empty pattern; an invalid pattern makes the
					// Regex constructor throw ArgumentException.
					if (_expression==null || _expression.Length==0)
						throw new ComPortException(ErrorCodes.InvalidDataPacket);

					_regex = new Regex(_expression, _options);
					// Start point: 0 without an owner, the end of the match being reported if a
					// match event is running, otherwise the buffer end so only data arriving later
					// is searched.
					if (_owner==null)
						_lastMatch = 0;
					else if (_owner._NextMatchPos<0)
						_lastMatch = _owner.dataPackets._buffer.Length;
					else
						_lastMatch = _owner._NextMatchPos;

					if ( _owner!=null && _owner._Port!=null )
                    {
						((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Enable, this.Handle, Misc.StringToBytes(_expression));
                    }
				}
				else
				{
					_regex = null;		
				
					if ( _owner!=null && _owner._Port!=null )
						((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Disable, this.Handle);
				}
			}

			/// <summary>
			/// Returns a string describing the DataPacket
			/// </summary>
			/// <returns>A string describing the current packet</returns>
			public override string ToString()
			{
				return string.Format("{0}, {1}, {2}",_name, _expression, _enabled);
			}
		}
		#endregion


		#region public class DataPacketCollection : CollectionBase

		/// <summary>
		/// A collection of DataMatchPacket.Packet.
		/// </summary>
		[Serializable()]
		public class DataPacketCollection : CollectionBase
		{
			internal DataMatchPacket	_owner;
			internal StringBuilder		_buffer = new StringBuilder(3072);
			internal int				_nextHandle = 1;
			
			const string PACKET_NOT_FOUND = "DataPacket not found";
			const string NAMED_PACKET_EXISTS = "Named packet {0} already exists";

			internal DataPacketCollection(DataMatchPacket owner)
			{
				_owner = owner;
			}

			/// <summary>
			/// Gets or sets the DataPacket for the specified handle (numeric ID)
			/// </summary>
			/// <value>Returns the DataMatchPacket.Packet associated with the specified handle (numeric id)</value>
			[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
			public Packet this[int handle] 
			{
				get { return FindPacket(handle);} 
				set 
				{
					if (value == null)
						throw new System.ArgumentNullException();

					for (int i=0; i<Count; i++)
					{
						if (((Packet)List[i]).Handle == handle)
						{
							value.Owner = _owner;
							value._handle = handle;
							List[i] = value;
							return;
						}

					}

					throw new ArgumentOutOfRangeException("Invalid handle");
				}
			}

			/// <summary>
			/// Gets or sets the DataPacket for the specified name
			/// </summary>
			/// <value>Returns the DataMatchPacket.Packet associated with the specified name.  Names are the nice ones you assign or are premade</value>			
			[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
			public Packet this[string name] 
			{
				get { return FindPacket(name);} 
			}

			/// <summary>
			/// The next available handle (generated on add)
			/// </summary>
			public int NextHandle
			{
				get { return _nextHandle; }
			}

			/// <summary>
			/// The DataMatchPacket associated with this DataPacket
			/// </summary>
			public DataMatchPacket Owner 
			{
				get	{ return _owner; } 
				set	{ _owner = value; }
			}



			internal void CheckPacketName(string name)
			{
				if (PacketExists(name))
					throw new System.ArgumentException(string.Format(NAMED_PACKET_EXISTS, name));
			}

			/// <summary>
			/// Clears the collection
			/// </summary>
			public new void Clear()
			{
				if (_owner!=null)
                {
					((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Clear);
                }

				// Restarting at 1 lets packets added after Clear reuse earlier handles; the buffer
				// is kept.
				_nextHandle = 1;
				base.Clear();
			}

			internal Packet FindPacket (int handle)
			{
				for (int i=0; i < Count; i++)
				{
					if (((Packet)List[i]).Handle == handle)
						return ((Packet)List[i]);
				}

				throw new IndexOutOfRangeException(PACKET_NOT_FOUND);
			}

			internal Packet FindPacket (string name)
			{
				if (name==null || name.Length==0)
					throw new IndexOutOfRangeException(PACKET_NOT_FOUND);

				for (int i=0; i < Count; i++)
				{
					if (((Packet)List[i]).Name == name)
						return ((Packet)List[i]);
				}

				throw new IndexOutOfRangeException(PACKET_NOT_FOUND);
			}

			internal Packet GetPacketByIndex(int index)
			{
				return ((Packet)List[index]);
			}

			/// <summary>
			/// Returns the name of the nest DataPacket.
			/// </summary>
			/// <returns>Returns a string.  This name is the same name of dataPacket object will return if none specified</returns>
			/// <example>
			/// ExplorerPacket.NextPacketName() would return "Packet1", "Packet2", etc for each successive DataPacket.
			/// </example>
			public string NextPacketName()
			{
				// On a name clash a counter suffix is added: with handle 3 and Packet3 taken,
				// Packet3_0, then Packet3_1.
				string name = string.Format("Packet{0}", _nextHandle);

				int index = 0;
				while(PacketExists(name))
				{
					name = string.Format("Packet{0}_{1}", _nextHandle, index);
					index++;
				}

				return name;				
			}

			/// <summary>
			/// Adds a DataMatchPacket to the collection
			/// </summary>
			/// <param name="packet">
			/// The DataMatchPacket to be added.  
			/// If the name is "", then a predefined name will be assigned.
			/// If the same name is provided then an exception is returned.
			/// </param>
			/// <returns>
			/// <para>The handle for the DataMatchPacket</para>
			/// <para>Note the handle for an added packet is store in the property packet.Handle upon return.</para>
			/// </returns>
			/// <exception cref="ArgumentException">A named DataPacket already exists</exception>
			/// <exception cref="ArgumentNullException">The packet was null</exception>
			public int Add (Packet packet)
			{
				if (packet == null)
					throw new System.ArgumentNullException();

				packet.Owner = _owner;

				if (Misc.HasValue(packet.Name))				
					CheckPacketName(packet.Name);

				else				
					packet.SetName(NextPacketName());				
				
				// Handles grow by one per Add and are not reused until Clear resets the counter to
				// 1.
				packet._handle = _nextHandle;
				_nextHandle++;

				// A new packet only searches data that arrives after it is added.
				packet._lastMatch = _buffer.Length;

				List.Add(packet);
				
				if (_owner!=null)
				{
					((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Add, packet.Handle,packet.Name);
				}

				return packet.Handle;
			}

			/// <summary>
			/// Adds a DataMatchPacket to the collection by simply the expression
			/// </summary>
			/// <param name="expression">The Regular Expression for the DataMatchPacket</param>
			/// <returns>Returns the handle for the DataMatchPacket</returns>
			public int Add (string expression)
			{
				Packet packet = new Packet(_owner);

				packet._expression = expression;
				packet._enabled	   = false;

				return Add(packet);
			}

			/// <summary>
			/// Adds a DataMatchPacket to the collection by simply the expression
			/// </summary>
			/// <param name="expression">The Regular Expression for the DataMatchPacket</param>
			/// <param name="enabled">Boolean indicating whether the packet should be enabled or disabled</param>
			/// <returns>Returns the handle for the DataMatchPacket</returns>
			public int Add (string expression, bool enabled)
			{
				Packet packet = new Packet(_owner);

				packet._expression = expression;
				// Enabled only after Add so the regex is built and logged with the handle Add
				// assigns; ToggleEnabled then replaces the start position Add set.
				packet._enabled	   = false;	// delay until we get added

				// add to our list
				Add(packet);

				packet.Enabled = enabled;

				return packet.Handle;
			}

			/// <summary>
			/// Adds a DataMatchPacket to the collection by name, expression, and boolean indicating packet's enabled state
			/// </summary>
			/// <param name="name">Name of the DataMatchPacket.  If "" is passed, then the DataMatchPacket will be assigned a premade name such as Packet1, Packet2, Packet3, etc.</param>
			/// <param name="expression">The Regular Expression for the DataMatchPacket</param>
			/// <param name="enabled">Boolean indicating whether the packet should be enabled or disabled</param>
			/// <returns>Returns the handle for the DataMatchPacket</returns>
			public int Add (string name, string expression, bool enabled)
			{
				Packet packet = new Packet(_owner);

				packet.SetName(name);
				packet._expression = expression;
				// Enabled only after Add so the regex is built and logged with the handle Add
				// assigns; ToggleEnabled then replaces the start position Add set.
				packet._enabled	   = false;	// delay until we get added

				// add to our list
				Add(packet);

				packet.Enabled = enabled;

				return packet.Handle;
			}

			/// <summary>
			/// Removes a specified DataMatchPacket by handle
			/// </summary>
			/// <param name="handle">Specify the numeric handle of the DataMatchPacket to be removed</param>
			/// <exception cref="IndexOutOfRangeException">The handle could not be located</exception>
			public void Remove (int handle)
			{
				for (int i=0; i < Count; i++)
				{
					if (List[i] != null && ((Packet)List[i]).Handle == handle)
					{	
						if (_owner!=null)
						{
							((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, handle);							
						}

						List.RemoveAt(i);
						return;
					}
				}
				
				throw new IndexOutOfRangeException(PACKET_NOT_FOUND);
			}

			/// <summary>
			/// Removes a specified DataMatchPacket by name
			/// </summary>
			/// <param name="name">String name of the DataMatchPacket to be removed</param>
			/// <exception cref="IndexOutOfRangeException">The name could not be located</exception>
			public void Remove (string name)
			{         
				for (int i=0; i<Count; i++)
				{
					if (List[i] != null)
					{
                        Packet p = ((Packet)List[i]);

						if (p.Name.Equals(name))
						{
							if (_owner!=null)
							{
								((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, p.Handle, p.Name);
							}

                            List.RemoveAt(i);
							return;
						}
					}
				}

				throw new IndexOutOfRangeException(PACKET_NOT_FOUND);
			}

			/// <summary>
			/// Attempts to remove the specified DataMatchPacket by handle, no exception is thrown if handle is not located
			/// </summary>
			/// <param name="handle">Specifies the handle of the DataMatchPacket object to be removed</param>
			protected internal void RemoveSafely (int handle)
			{
				for (int i=0; i<Count; i++)
				{
					if (List[i] != null && ((Packet)List[i]).Handle == handle)
					{
						if (_owner!=null)
                        {
							((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, handle);
                        }

						List.RemoveAt(i);
						return;
					}
				}
                ((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, handle, "RemoveSafely: Could not find handle");
            }
			
			/// <summary>
			/// Returns a boolean indicating if the specified DataMatchPacket exists by handle
			/// </summary>
			/// <param name="handle">Specifies the handle of the DataMatchPacket object to find</param>
			/// <returns>Returns a boolean value - true if handle CAN be located, false if handle cannot be located</returns>
			public bool PacketExists (int handle)
			{
				foreach (Packet packet in List)
				{
					if (packet.Handle == handle)
						return true;
				}

				return false;
			}

			/// <summary>
			/// Returns a boolean indicating if the specified DataMatchPacket exists by name
			/// </summary>
			/// <param name="name">Specifies the name of the DataMatchPacket object to find</param>
			/// <returns>Returns a boolean value - true if handle CAN be located, false if handle cannot be located</returns>
			public bool PacketExists (string name)
			{
			
				foreach (Packet packet in List)
				{
					if (packet.Name == name)
						return true;
				}

				return false;
			}
            
			/// <summary>
			/// Enables a DataMatchPacket object by numeric handle
			/// </summary>
			/// <param name="handle">Numeric handle of the DataMatchPacket to be enabled</param>
			/// <returns>Return's true if successful, else false</returns>
			public bool Enable (int handle)
			{
				// A missing handle throws IndexOutOfRangeException from FindPacket rather than
				// returning false.
				Packet packet = FindPacket(handle);
				if (packet != null)
				{
					packet.Enabled = true;
						// Overrides the start chosen by ToggleEnabled, so the packet searches only
						// data arriving after this call, even during a match event.
						packet._lastMatch = _buffer.Length;

					return true;
				}
				return false;
			}

			/// <summary>
			/// Enables a DataMatchPacket object by name
			/// </summary>
			/// <param name="name">String name of the DataMatchPacket to be enabled</param>
			/// <returns>Return's true if successful, else false</returns>
			public bool Enable (string name)
			{
				Packet packet = FindPacket(name);
				if (packet != null)
				{
					packet.Enabled = true;
						// Overrides the start chosen by ToggleEnabled, so the packet searches only
						// data arriving after this call.
						packet._lastMatch = _buffer.Length;											

					return true;
				}
				return false;
			}

			/// <summary>
			/// Enables all DataMatchPackets in the collection.
			/// </summary>
			public void EnableAll()
			{
				foreach (Packet packet in List)
				{
					packet.Enabled     = true;
					packet._lastMatch = _buffer.Length;
				}

			}

			/// <summary>
			/// Disables a DataMatchPackets by numeric handle
			/// </summary>
			/// <param name="handle">Numeric handle of the DataMatchPacket to disable</param>
			/// <returns>Return's true when successful, else false</returns>
			public bool Disable (int handle)
			{
				Packet packet = FindPacket(handle);
				if (packet != null)
				{
					packet.Enabled = false;	
					return true;
				}
				return false;
			}

			/// <summary>
			/// Disables a DataMatchPackets by name
			/// </summary>
			/// <param name="name">String representing the name of the DataMatchPacket to be disabled</param>
			/// <returns>Return's true when successful, else false</returns>
			public bool Disable (string name)
			{
				Packet packet = FindPacket(name);
				if (packet != null)
				{
					packet.Enabled = false;				
					return true;
				}
				return false;
			}

			/// <summary>
			/// Disables all DataMatchPackets in the collection
			/// </summary>
			public void DisableAll()
			{
				foreach (Packet packet in List)
				{
					packet.Enabled = false;
				}
			}

			/// <summary>
			/// Sets the RegexOptions of the DataMatchPacket with the specified handle
			/// </summary>
			/// <param name="handle">Numeric handle of the DataMatchPacket</param>
			/// <param name="options">The RegexOptions to apply</param>
			public void SetOptions(int handle, RegexOptions options)
			{
				Packet packet = FindPacket(handle);
				packet.Options = options;
			}

			public void SetOptions(string name, RegexOptions options)
			{
				Packet packet = FindPacket(name);
				packet.Options = options;
			}

			public RegexOptions GetOptions(int handle)
			{
				Packet packet = FindPacket(handle);
				return packet.Options;
			}

			public RegexOptions GetOptions(string name)
			{
				Packet packet = FindPacket(name);
				return packet.Options;
			}

		}
		#endregion
		
		
		private IPort						_Port  = null;
		bool								_PortIsOpen = false;
		/// <summary>
		/// -1 when no match event is in progress; otherwise the end of the match being reported.
		/// </summary>
		internal int						_NextMatchPos = -1;
		private int							_BufferSize = 2048;
		internal DataPacketCollection		dataPackets = null;

		// **************************************
		// CONSTRUCTORS
		// **************************************
		//
		// CONSTRUCTOR 0 - Note this is an internal constructor.
		internal DataMatchPacket()
		{
			dataPackets = new DataPacketCollection(this);			
		}

		/// <summary>
		/// Intializes a new instance of the DataMatchPackage class using the specified port as owner
		/// </summary>
		/// <param name="port">A reference to the Port this DataPacket will belong to</param>
		public DataMatchPacket(IPort port) : this()
		{	
			SetPort(port);
		}


		
		#region PORT EVENTS
		/// <summary>
		/// Event handler for our port opening
		/// </summary>
		/// <param name="sender">Our source of the event</param>
		/// <param name="e">An instance of PortOpenCloseEventArgs containing the event data</param>
		private void _Port_PortOpenClose(object sender, PortOpenCloseEventArgs e)
		{
			if(e.Open)
			{
				foreach (Packet item in this.Packets)
				{
					item._lastMatch = 0;
				}
				// Opening starts with an empty buffer and all packets rewound, so nothing from an
				// earlier session is matched.
				this.Packets._buffer = new StringBuilder(3072);
			}

			_PortIsOpen = e.Open;
		}

		/// <summary>
		/// Event handler for our port receiving data
		/// </summary>
		/// <param name="sender">Our source of the event</param>
		/// <param name="e">An instance of DataAvailEventArgs containing the event data</param>
		private void _Port_DataAvail(object sender, DataAvailEventArgs e)
		{
			this.AddToBuffer(e.Data());
		}
		#endregion

		#region public properties

		/// <summary>
		/// The BufferSize associated with this DataMatchPacket object
		/// </summary>
		[DefaultValue(1024)]
		[Description("The size of the DataMatchPacket's internal buffer.")]
		public int BufferSize
		{
			get
			{
				return _BufferSize-1024;
			}
			set
			{
				// Values below 1024 are raised to 1024.
				if (value < 1024)
					value = 1024;

				// The stored size carries 1024 characters of slack above the requested size, so
				// trimming in CheckBufferSize always leaves more than BufferSize characters.
				// Setting 4000 stores 5000 and reads back 4000.
				_BufferSize = value + 1024;
				// A new size discards buffered text and rewinds every packet to the start.
				dataPackets._buffer.Length = 0;

				foreach (Packet packet in dataPackets)
				{
					packet._lastMatch = 0;
				}
			}
		}
        protected bool ShouldSerializeBufferSize()
        {
            return (!(this.BufferSize == 1024));
        }
		/// <summary>
		/// The collection of DataPackets associated with this DataMatchPacket object
		/// </summary>
		[Editor("DraraTix.TransPort.Design.DataPacketEditor, TransPort.Design, Version=3.0.0.0, PublicKeyToken=4bc5eb9a373f42a1", typeof(UITypeEditor))]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public DataPacketCollection Packets
		{
			get
			{
				return dataPackets;
			}
		}
		#endregion

		#region Internal Mechanisums
		/// <summary>
		/// Add's the specified string to the internal buffer, triggers the Regular Expression engine
		/// </summary>
		/// <param name="s">The string string to be added</param>
		internal void AddToBuffer(string s)
		{
			// With no packets, incoming data is discarded, not kept for packets added later.
			if (dataPackets.Count == 0)
				return;

			dataPackets._buffer.Append(s);
			
			CheckBufferSize();
			CheckBuffer();
		}

		/// <summary>
		/// Converts an array of bytes to a string and calls AddToBuffer(string) to continue processing
		/// </summary>
		/// <param name="bytes">The array of bytes to be added</param>
		internal void AddToBuffer(byte[] bytes)
		{
			if (dataPackets.Count == 0)
				return;

			for (int i=0; i<bytes.Length; i++)
			{
				// Each byte becomes the char with the same code (0 to 255), so patterns are
				// matched against raw byte values, not decoded text.
				dataPackets._buffer.Append((char)bytes[i]);
			}

			CheckBufferSize();
			CheckBuffer();
		}

		private void BeginDataPacketMatch(Match m)
		{
			_NextMatchPos = m.Index + m.Length;
		}

		private void EndDataPacketMatch()
		{
			_NextMatchPos = -1;
		}

		internal bool CheckBuffer()
		{
			if (dataPackets.Count == 0)
				return false;

			bool match = false;

			// Snapshot taken once; text appended while a match event runs is not seen until the
			// next call.
			string buffer = dataPackets._buffer.ToString();		

			int i=0;
			// i advances only when a packet is disabled or finds no further match, so one packet
			// reports every match in the snapshot, in order, before the next packet is tried.
			while (i < dataPackets.Count)
			{
				if (dataPackets.GetPacketByIndex(i)!=null)
				{
					Packet packet = dataPackets.GetPacketByIndex(i);

					if (packet._enabled)
					{
						// Regex.Match throws when the start lies beyond the string, so a start
						// past the end is pulled back first.
						if (packet._lastMatch > buffer.Length)
							packet._lastMatch = buffer.Length-1;

						Match m = packet._regex.Match(buffer, packet._lastMatch);

						if (m.Success)
						{
							match = true;
							// Moving the start past the match keeps the same text from being
							// reported twice.
							packet._lastMatch = m.Index + m.Length;		

							if (m.Length == 0 && m.Index < buffer.Length)
								packet._lastMatch++;

							((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Match, packet.Handle, Misc.StringToBytes(m.Value));

							// While the event runs, _NextMatchPos marks the end of the current
							// match, so a packet enabled from the handler starts searching after
							// it rather than at the buffer end.
							BeginDataPacketMatch(m);
							_Port.DoDataPacketMatch(new DataMatchEventArgs(ref packet, packet.Handle, m));
							EndDataPacketMatch();

							if (m.Length == 0 && m.Index >= buffer.Length)
								i++;
						}
						else
							i++;
					}
					else
						i++;
				}

				// The match handler may close the port; scanning stops as soon as it is closed.
				if (!_PortIsOpen)
					break;
			}

			return match;
		}

		private void CheckBufferSize()
		{
			if (dataPackets._buffer.Length > _BufferSize)
			{
				// Once the buffer passes _BufferSize, the oldest 1024 characters are dropped and
				// every match position moves back by the same amount, clamped at 0. With
				// BufferSize 2048 (_BufferSize 3072), a buffer of 3100 keeps 2076 characters; a
				// position of 1500 becomes 476, one of 800 becomes 0.
				string s = (dataPackets._buffer.ToString().Substring(1024));
				dataPackets._buffer = new StringBuilder(s, _BufferSize);
				
				foreach (Packet packet in dataPackets)
				{
					packet._lastMatch = (packet._lastMatch<1024 ? 0 : packet._lastMatch-1024);
				}
			}
		}


		#endregion

		#region public methods
		internal void CheckPacketName(string name)
		{
			Packets.CheckPacketName(name);
		}

		/// <summary>
		/// Returns a Clone of this DataMatchPacket with a New Owner Port.  All DataMatch Packets within this DataMatchPacket belong to the new Owner.
		/// </summary>
		/// <returns>A new DataMatchPacket owned by the specified Owner</returns>
		public object Clone()
		{
			// The copy is attached to the same port as this instance.
			DataMatchPacket dmp = new DataMatchPacket(_Port);

			Packet packet;
			foreach(Packet item in dataPackets)
			{
				packet = new Packet(dmp);
				packet._expression = string.Copy(item._expression);
				packet._options    = item._options;
				packet.SetName(item._name);
				packet.Enabled	   = item._enabled;

				dmp.dataPackets.Add(packet);
                // The handle is copied after Add, which had assigned a fresh one; the copy's
                // handle counter still advances by one per packet.
                packet._handle     = item._handle;
            }
			dmp.dataPackets._nextHandle = dataPackets._nextHandle;
			// Set last; this also empties the copy's buffer and rewinds its packets.
			dmp.BufferSize = this.BufferSize;
			
			return dmp;
		}

		#endregion

		internal void PortClosing ()
		{
			if (_Port!=null)
			{
				// Removing a new delegate instance works because delegates compare equal by target
				// and method.
				_Port.DataAvail -= new DataAvailEventHandler(this._Port_DataAvail);
			}

			_PortIsOpen = false;
		}

		internal void PortOpening ()
		{
			foreach (Packet item in this.Packets)
			{
				item._lastMatch = 0;
			}
			// Starts with an empty buffer and all packets rewound, so nothing from an earlier
			// session is matched.
			this.Packets._buffer = new StringBuilder(3072);

			if (_Port!=null)
			{
				_Port.DataAvail += new DataAvailEventHandler(this._Port_DataAvail);
			}

			_PortIsOpen = true;
		}

		private void SetPort (IPort port)
		{
			_Port = port;
		}
	}
}
