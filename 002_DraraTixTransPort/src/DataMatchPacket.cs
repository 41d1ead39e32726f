using System;
using System.ComponentModel;
using System.Text;

namespace DraraTix.TransPort
{
    #region DataMatchPacket

    /// <summary>
    /// Class for putting into the Port property editor letting the user configure DataMatchPackets.
    /// </summary>
    public class DataMatchPacket : ICloneable
    {
        #region Data
            private IPort _Port = null;
            private bool _PortIsOpen = false;
            /// <summary>
            /// -1 when no match is being processed. Otherwise it is the end index of the match
            /// currently being raised.
            /// </summary>
            internal int _NextMatchPos = -1;         //position of the end of the last match

            private int _BufferSize = 2048;
            internal DataMatchPacket.DataPacketCollection dataPackets = null;
        #endregion

        #region Data Classes

        public class DataPacketCollection : System.Collections.CollectionBase
        {
            #region Data - Static

            private const string PACKET_NOT_FOUND = "DataPacket not found";
            private const string NAMED_PACKET_EXISTS = "Named packet {0} already exists";

            #endregion

            #region Fields

            internal DataMatchPacket _owner;
            /// <summary>
            /// Text held for matching. The collection keeps it so that every packet scans the same
            /// data.
            /// </summary>
            internal StringBuilder _buffer = new StringBuilder(3072);
            internal int _nextHandle = 1;      //next available handle number

            #endregion

            #region Member Functions
            internal DataPacketCollection(DataMatchPacket owner)
            {
                _owner = owner;
            }
            #endregion

            #region Properties

            /// <summary>
            /// Finds a packet by handle number
            /// </summary>
            /// <param name="handle">The handle number of the packet you want</param>
            /// <returns></returns>
            public DataMatchPacket.Packet this[int handle]
            {
                get { return this.FindPacket(handle); }
                set
                {
                    if (value == null)
                        throw new System.ArgumentNullException();

                    for (int i = 0; i < this.Count; i++)
                    {
                        if (((DataMatchPacket.Packet)this.List[i]).Handle == handle)
                        {
                            // The stored packet keeps its own Handle. It is not renumbered to the
                            // handle used to look it up.
                            this.List[i] = value;
                            return;
                        }
                    }
                    throw new System.ArgumentOutOfRangeException("Invalid handle");
                }
            }

            /// <summary>
            /// Finds a packet by name
            /// </summary>
            /// <param name="name">The name of the packet you want</param>
            /// <returns></returns>
            public DataMatchPacket.Packet this[string name]
            {
                get
                {
                    return this.FindPacket(name);
                }
            }

            /// <summary>
            /// Gets the next available handle number.
            /// Useful for generating your own naming scheme.
            /// </summary>
            /// <returns></returns>
            public int NextHandle
            {
                get { return _nextHandle; }
            }

            public DataMatchPacket Owner
            {
                get { return _owner; }
                set { _owner = value; }
            }
            #endregion

            #region Public Methods
            /// <summary>
            /// Checks the name of a packet to ensure it is both unique and non-empty.
            /// Throws an error if the name is not valid.
            /// </summary>
            internal void CheckPacketName(string name)
            {
                if (this.PacketExists(name))
                {
                    throw new System.ArgumentException(String.Format(NAMED_PACKET_EXISTS, name));
                }
            }

            /// <summary>
            /// Clear the collection.
            /// The handle counter will be reset.
            /// </summary>
            public new void Clear()
            {
                //notify listeners of the port
                if (_owner != null)
                    ((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Clear);

                // Handles restart at 1, so after Clear a new packet can reuse a handle that was
                // held before.
                this._nextHandle = 1;  //start the handle numbers over
                base.Clear();
            }

            /// <summary>
            /// Locates a packet by handle.
            /// </summary>
            /// <param name="handle">Packet's handle number</param>
            /// <returns>The packet</returns>
            internal Packet FindPacket(int handle)
            {
                for (int i = 0; i < this.Count; i++)
                {
                    if (((DataMatchPacket.Packet)this.List[i]).Handle == handle)
                        return (DataMatchPacket.Packet)this.List[i];
                }

                throw new IndexOutOfRangeException(PACKET_NOT_FOUND);
            }

            /// <summary>
            /// Locates a packet by name (case sensitive)
            /// </summary>
            /// <param name="name">The name of the packet</param>
            /// <returns>The packet</returns>
            internal Packet FindPacket(string name)
            {
                // Null and empty names are reported the same way as a name that is not found.
                if (name == null || name.Length == 0)
                    throw new IndexOutOfRangeException(PACKET_NOT_FOUND);

                for (int i = 0; i < this.Count; i++)
                {
                    if (((DataMatchPacket.Packet)this.List[i]).Name == name)
                        return (DataMatchPacket.Packet)this.List[i];
                }

                throw new IndexOutOfRangeException(PACKET_NOT_FOUND);
            }

            internal Packet GetPacketByIndex(int index)
            {
                return (DataMatchPacket.Packet)this.List[index];
            }

            /// <summary>
            /// Retrieves the name the next auto-generated data packet would have.
            /// This will check to ensure that the packet name does not already exist.
            /// </summary>
            public string NextPacketName()
            {
                // Names follow the form Packet<next handle>. If that name is taken, _0, _1 and so
                // on are appended. With next handle 3 and "Packet3" taken, the result is
                // "Packet3_0".
                string result = String.Format("Packet{0}", this._nextHandle);
                int i = 0;
                while (this.PacketExists(result))
                {
                    result = String.Format("Packet{0}_{1}", this._nextHandle, i);
                    i++;
                }

                return result;
            }

            /// <summary>
            /// The property editor uses this function to add a new match packet.
            /// </summary>
            /// <param name="packet">The DataMatchPacket to add.</param>
            /// <returns>Handle Number</returns>
            public int Add(Packet packet)
            {
                if (packet == null)
                    throw new System.ArgumentNullException();

                // The packet takes this collection's owner, so later Name and Enabled changes are
                // checked against this collection and logged to its port.
                packet.Owner = _owner;

                //See if we have a name for this packet.  If not, name it automatically
                if (Misc.HasValue(packet.Name))
                {
                    this.CheckPacketName(packet.Name);
                }
                else
                {
                    packet.SetName(this.NextPacketName());
                }

                // Handles come from a counter that only grows until Clear. A removed handle is
                // never given out again before that.
                packet._handle = this._nextHandle;
                _nextHandle++;
                // A packet enabled before it had an owner has no compiled regex yet.
                if (packet._enabled && packet._regex == null)
                    packet.ToggleEnabled();
                // A new packet starts matching at the current end of the buffer and ignores text
                // already held.
                packet._lastMatch = _buffer.Length;

                base.List.Add(packet);

                //notify listeners of the port
                if (_owner != null)
                    ((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Add, packet.Handle, packet.Name);

                return packet.Handle;
            }

            /// <summary>
            /// Adds a new data packet with default options that is disabled by default.
            /// This will autoname a packet since none was specified.
            /// </summary>
            /// <param name="expression">Regexp Expression</param>
            /// <returns>Handle Number</returns>
            public int Add(string expression)
            {
                Packet tmp = new Packet(this._owner);
                tmp._expression = expression;
                tmp._enabled = false;
                return this.Add(tmp);
            }

            /// <summary>
            /// This will auto-name a packet since none was specified.
            /// </summary>
            /// <param name="expression">The Regexp Expression to use as a packet filter</param>
            /// <param name="enabled">Whether or not this packet should be enabled when it's added</param>
            /// <returns>Handle Number</returns>
            public int Add(string expression, bool enabled)
            {
                Packet tmp = new Packet(this._owner);
                tmp._expression = expression;
                // The packet is added while still disabled. Name and handle checks then happen
                // first, and a bad expression throws only when Enabled is set afterwards. At that
                // point the packet is already in the collection with a handle.
                tmp._enabled = false;  //we don't want to enable it in case of errors, so we'll call 'Add' without enabling.
                this.Add(tmp);        //then set the enabled property, which will throw the errors outside (protects against dup names too)
                tmp.Enabled = enabled;
                return tmp.Handle;
            }

            /// <summary>
            /// Adds a new data packet to the global collection of packets.
            /// </summary>
            /// <param name="name">Name of packet</param>
            /// <param name="expression">Regexp Expression</param>
            /// <param name="enabled">Enabled</param>
            /// <returns>Handle Number</returns>
            public int Add(string name, string expression, bool enabled)
            {
                Packet tmp = new Packet(this._owner);
                tmp.Name = name;
                tmp._expression = expression;
                tmp._enabled = false;  //we don't want to enable it in case of errors, so we'll call 'Add' without enabling.
                this.Add(tmp);        //then set the enabled property, which will throw the errors outside (protects against dup names too)
                tmp.Enabled = enabled;
                return tmp.Handle;
            }

            /// <summary>
            /// Removes a data packet from the global collection of packets.
            /// </summary>
            /// <param name="handle">Packet handle to remove.</param>
            public void Remove(int handle)
            {
                for (int i = 0; i < this.Count; i++)
                {
                    if (this.List[i] != null)
                    {
                        if (((DataMatchPacket.Packet)this.List[i]).Handle == handle)
                        {
                            //notify listeners of the port
                            if (_owner != null)
                                ((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, handle);

                            this.List.RemoveAt(i);
                            return;
                        }
                    }
                }
                throw new IndexOutOfRangeException(PACKET_NOT_FOUND);
            }

            /// <summary>
            /// Removes a data packet from the collection.
            /// </summary>
            /// <param name="name">Name of packet to delete.</param>
            public void Remove(string name)
            {
                for (int i = 0; i < this.Count; i++)
                {
                    if (this.List[i] != null)
                    {
                        DataMatchPacket.Packet packet = (DataMatchPacket.Packet)this.List[i];
                        if (packet.Name.Equals(name))
                        {
                            //notify listeners of the port
                            if (_owner != null)
                                ((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, packet.Handle, packet.Name);

                            this.List.RemoveAt(i);
                            return;
                        }
                    }
                }
                throw new IndexOutOfRangeException(PACKET_NOT_FOUND);
            }

            /// <summary>
            /// Removes a packet without throwing when the handle is not found;
            /// a missing handle is only logged.
            /// </summary>
            ///
            /// <param name="handle">Packet handle to remove</param>
            protected internal void RemoveSafely(int handle)
            {
                for (int i = 0; i < this.Count; i++)
                {
                    if (this.List[i] != null)
                    {
                        if (((DataMatchPacket.Packet)this.List[i]).Handle == handle)
                        {
                            //notify listeners of the port
                            if (_owner != null)
                                ((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, handle);

                            this.List.RemoveAt(i);
                            return;
                        }
                    }
                }

                ((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Remove, handle, "RemoveSafely: Could not find handle");
            }

            /// <summary>
            /// Checks the collection for the existence of a packet.
            /// </summary>
            /// <param name="handle">Handle of packet</param>
            /// <returns>True/False</returns>
            public bool PacketExists(int handle)
            {
                foreach (DataMatchPacket.Packet packet in this.List)
                {
                    if (packet.Handle == handle)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Checks the collection for the existence of a packet.
            /// </summary>
            /// <param name="name">Name of packet</param>
            /// <returns>True/False</returns>
            public bool PacketExists(string name)
            {
                foreach (DataMatchPacket.Packet packet in this.List)
                {
                    if (packet.Name == name)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Enables the data match functionality.
            /// </summary>
            /// <param name="handle">Packet handle.</param>
            /// <returns>Success</returns>
            public bool Enable(int handle)
            {
                // FindPacket throws IndexOutOfRangeException when the handle is unknown.
                DataMatchPacket.Packet tmp = this.FindPacket(handle);
                if (tmp != null)
                {
                    tmp.Enabled = true;
                    // Set after Enabled. This overrides the position chosen in ToggleEnabled, so
                    // the packet always starts at the current end of the buffer, even when it is
                    // enabled inside a match handler.
                    tmp._lastMatch = this._buffer.Length;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Enables the data match functionality.
            /// </summary>
            /// <param name="name">Packet name.</param>
            /// <returns>Success</returns>
            public bool Enable(string name)
            {
                DataMatchPacket.Packet tmp = this.FindPacket(name);
                if (tmp != null)
                {
                    tmp.Enabled = true;
                    // As in Enable(int), the pointer is moved to the current end of the buffer
                    // after enabling.
                    tmp._lastMatch = this._buffer.Length;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Enables all data packets
            /// </summary>
            public void EnableAll()
            {
                foreach (DataMatchPacket.Packet tmp in this.List)
                {
                    tmp.Enabled = true;
                    // Each packet starts from the current end of the buffer, so text already held
                    // is not matched.
                    tmp._lastMatch = this._buffer.Length;
                }
            }

            /// <summary>
            /// Disables the data match functionality.
            /// </summary>
            /// <param name="handle">Packet handle.</param>
            /// <returns>Success</returns>
            public bool Disable(int handle)
            {
                DataMatchPacket.Packet tmp = this.FindPacket(handle);
                if (tmp != null)
                {
                    tmp.Enabled = false;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Disables the data match functionality.
            /// </summary>
            /// <param name="name">Packet name.</param>
            /// <returns>Success</returns>
            public bool Disable(string name)
            {
                DataMatchPacket.Packet tmp = this.FindPacket(name);
                if (tmp != null)
                {
                    tmp.Enabled = false;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Disables all data packets.
            /// </summary>
            public void DisableAll()
            {
                foreach (DataMatchPacket.Packet tmp in this.List)
                {
                    tmp.Enabled = false;
                }
            }

            /// <summary>
            /// Sets the regexp options.
            /// </summary>
            /// <param name="handle">Handle Number</param>
            /// <param name="options">The options to set.</param>
            public void SetOptions(int handle, System.Text.RegularExpressions.RegexOptions options)
            {
                this.FindPacket(handle).Options = options;
            }

            /// <summary>
            /// Sets the regexp options.
            /// </summary>
            /// <param name="name">Name of packet</param>
            /// <param name="options">The options to set.</param>
            public void SetOptions(string name, System.Text.RegularExpressions.RegexOptions options)
            {
                this.FindPacket(name).Options = options;
            }

            /// <summary>
            /// Gets the options for the regular expression.
            /// </summary>
            /// <param name="handle">Handle number</param>
            /// <returns>The RegexOptions object for this packet.</returns>
            public System.Text.RegularExpressions.RegexOptions GetOptions(int handle)
            {
                return this.FindPacket(handle).Options;
            }

            /// <summary>
            /// Gets the options for the regular expression.
            /// </summary>
            /// <param name="name">Name of packet</param>
            /// <returns>A RegexOptions object that contains options used for matching this packet.</returns>
            public System.Text.RegularExpressions.RegexOptions GetOptions(string name)
            {
                return this.FindPacket(name).Options;
            }

            #endregion
        }

        #endregion

        #region Constructor
        internal DataMatchPacket()
        {
            dataPackets = new DataMatchPacket.DataPacketCollection(this);
        }

        public DataMatchPacket(IPort port)
            : this()  //calls default constructor
        {
            //set the port reference
            this.SetPort(port);
        }

        #endregion

        #region IPort stuffs

        private void _Port_PortOpenClose(object sender, PortOpenCloseEventArgs e)
        {
            if (e.Open)
            {
                //make sure all the LastMatch indexes are up to date
                foreach (DataMatchPacket.Packet packet in this.Packets)
                {
                    // On open, the old buffer is discarded and every pointer is reset to 0 to
                    // match the new, empty buffer.
                    packet._lastMatch = 0;
                }

                //clear the buffer
                this.Packets._buffer = new System.Text.StringBuilder(3072);
            }
            this._PortIsOpen = e.Open;
        }

        private void _Port_DataAvail(object sender, DataAvailEventArgs e)
        {
            this.AddToBuffer(e.Data());
        }

        internal void PortClosing()
        {
            //stop listening for incoming data
            if (this._Port != null)
                this._Port.DataAvail -= new DataAvailEventHandler(_Port_DataAvail);

            this._PortIsOpen = false;
        }

        internal void PortOpening()
        {
            //make sure all the LastMatch indexes are up to date
            foreach (DataMatchPacket.Packet packet in this.Packets)
            {
                packet._lastMatch = 0;
            }

            //clear the buffer
            this.Packets._buffer = new System.Text.StringBuilder(3072);

            //start listening for incoming data
            if (this._Port != null)
                this._Port.DataAvail += new DataAvailEventHandler(_Port_DataAvail);

            this._PortIsOpen = true;
        }

        private void SetPort(IPort port)
        {
            this._Port = port;
        }
        #endregion

        #region Properties

        /// <summary>
        /// The data buffer size.
        /// </summary>
        [DefaultValue(1024)]
        public int BufferSize
        {
            // _BufferSize holds the user value plus 1024 chars of slack, so trimming removes a
            // whole 1024 block at a time. The getter hides that slack.
            get { return this._BufferSize - 1024; }  //this is increased with padding for faster data shifting
            set
            {
                // Values under 1024 are raised to 1024. The stored limit is therefore at least
                // 2048.
                if (value < 1024)
                    value = 1024;

                this._BufferSize = value + 1024;

                // Changing the size empties the buffer. Every pointer is reset to 0 so none points
                // past the new end.
                this.dataPackets._buffer.Length = 0;

                foreach (DataMatchPacket.Packet packet in dataPackets)
                {
                    packet._lastMatch = 0;  //make sure all LastMatch pointers are up to date
                }
            }
        }

        protected bool ShouldSerializeBufferSize()
        {
            return !(this.BufferSize == 2048);
        }

        public DataMatchPacket.DataPacketCollection Packets
        {
            get { return dataPackets; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a string to the common buffer.
        /// </summary>
        /// <param name="s">String to be added.</param>
        internal void AddToBuffer(string s)
        {
            // With no packets defined, incoming data is dropped rather than buffered. A packet
            // added later sees only data that arrives after it.
            if (this.dataPackets.Count == 0)
                return;  //no packets to match anyway

            this.dataPackets._buffer.Append(s);
            this.CheckBufferSize();
            this.CheckBuffer();
        }

        /// <summary>
        /// Adds bytes to the common buffer.
        /// </summary>
        /// <param name="bytes">Bytes to be appended to the buffer.</param>
        internal void AddToBuffer(byte[] bytes)
        {
            if (this.dataPackets.Count == 0)
                return;  //no packets to match anyway

            // Each byte is widened to one char with the same code (0 to 255). Buffer positions
            // therefore equal byte counts, and no text decoding is applied.
            for (int i = 0; i < bytes.Length; i++)
            {
                this.dataPackets._buffer.Append((char)bytes[i]);
            }

            this.CheckBufferSize();
            this.CheckBuffer();
        }

        private void BeginDataPacketMatch(System.Text.RegularExpressions.Match m)
        {
            this._NextMatchPos = m.Index + m.Length;
        }

        private void EndDataPacketMatch()
        {
            this._NextMatchPos = -1;
        }

        /// <summary>
        /// Runs every enabled packet's regex over the buffer and raises the port's match event for
        /// each hit. Returns true if at least one packet matched. The buffer is copied to a string
        /// once, so text appended during a handler is not seen until the next call.
        /// </summary>
        internal bool CheckBuffer()
        {
            if (this.dataPackets.Count == 0)
                return false;

            bool result = false;

            string ssBuf = this.dataPackets._buffer.ToString();
            int i = 0;
            // The index advances only when the current packet fails to match. After a hit, the
            // same packet is tried again from the end of that hit, so several matches already in
            // the buffer are all reported in order. Packets are fetched by index on every pass
            // because a match handler may add or remove packets.
            while (i < this.dataPackets.Count)
            {
                if (this.dataPackets.GetPacketByIndex(i) != null)
                {
                    DataMatchPacket.Packet packet = this.dataPackets.GetPacketByIndex(i);

                    if (packet._enabled)
                    {
                        // A pointer past the end can be left over when the buffer has shrunk. It
                        // is pulled back to Length - 1 so Match gets a valid start index. For a
                        // 100-char buffer, a pointer of 140 becomes 99.
                        if (packet._lastMatch > ssBuf.Length)
                            packet._lastMatch = ssBuf.Length - 1;

                        System.Text.RegularExpressions.Match m = packet._regex.Match(ssBuf, packet._lastMatch);
                        if (m.Success)
                        {
                            result = true;
                            // Advancing past the matched text stops the next pass from finding the
                            // same match again.
                            packet._lastMatch = m.Index + m.Length;
                            if (m.Length == 0 && packet._lastMatch < ssBuf.Length)
                                packet._lastMatch++;   //step past an empty match

                            ((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Match, packet.Handle, Misc.StringToBytes(m.Value));

                            // While the handler runs, _NextMatchPos holds the end of this match. A
                            // packet enabled from inside the handler then starts scanning after
                            // this match rather than at the end of the buffer.
                            BeginDataPacketMatch(m);   //track the end of the previous match
                            this._Port.DoDataPacketMatch(new DataMatchEventArgs(ref packet, packet.Handle, m));
                            EndDataPacketMatch();   //stop tracking the end of the previous match (match processing is finished)
                            if (m.Length == 0 && m.Index >= ssBuf.Length)
                                i++;   //an empty match at the end of the buffer: move on to the next packet
                        }
                        else
                        {
                            i++;
                        }
                    }
                    else
                    {
                        i++;
                    }
                }
                // A handler may close the port. Scanning stops at once instead of running on over
                // stale data.
                if (!this._PortIsOpen)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Trims the buffer in one block once it passes _BufferSize, instead of one character per
        /// append. With the default _BufferSize of 3072, a buffer that reaches 3100 chars drops its
        /// first 1024 and keeps 2076.
        /// </summary>
        private void CheckBufferSize()
        {
            if (dataPackets._buffer.Length > _BufferSize)
            {
                //we need to remove the extra bytes in one fell swoop.
                string ssTemp = dataPackets._buffer.ToString().Substring(1024);
                dataPackets._buffer = new StringBuilder(ssTemp, _BufferSize);  //grow the buffer back to the max size

                // Every match pointer moves down by the same 1024 so it still points at the same
                // text. A pointer of 1500 becomes 476. A pointer inside the dropped part, for
                // example 800, becomes 0.
                foreach (DataMatchPacket.Packet dp in dataPackets)
                {
                    //shift the match pointers down as well
                    dp._lastMatch = dp._lastMatch < 1024 ? 0 : dp._lastMatch - 1024;
                }
            }
        }

        #endregion

        #region Hidden Methods

        internal void CheckPacketName(string name)
        {
            this.Packets.CheckPacketName(name);
        }
        #endregion

        #region ICloneable Members

        public object Clone()
        {
            DataMatchPacket tmp = new DataMatchPacket(_Port);
            DataMatchPacket.Packet newPacket;
            foreach (DataMatchPacket.Packet packet in dataPackets)
            {
                // The copy belongs to the clone, so name and enable checks use the clone's
                // collection.
                newPacket = new DataMatchPacket.Packet(tmp);
                newPacket._expression = String.Copy(packet._expression);
                newPacket._options = packet._options;
                newPacket.SetName(packet._name);
                // Setting Enabled builds the regex before Add. Add then moves the match pointer to
                // the end of the clone's buffer.
                newPacket.Enabled = packet._enabled;
                tmp.dataPackets.Add(newPacket);
                // The handle is copied after Add, because Add overwrites it with the clone's next
                // handle.
                newPacket._handle = packet._handle;
            }
            tmp.dataPackets._nextHandle = this.dataPackets._nextHandle;
            // Done last because setting BufferSize clears the clone's buffer and resets every
            // pointer to 0.
            tmp.BufferSize = this.BufferSize;
            return tmp;
        }

        #endregion

        #region Packet Class

        public class Packet
        {
            #region Data

            internal System.Text.RegularExpressions.Regex _regex = null;
            /// <summary>
            /// Index in the buffer where the next match attempt for this packet starts.
            /// </summary>
            internal int _lastMatch = 0;
            private DataMatchPacket _owner = null;
            internal bool _enabled = false;
            internal string _expression = "";
            /// <summary>
            /// By default, patterns ignore case and '.' also matches newlines.
            /// </summary>
            internal System.Text.RegularExpressions.RegexOptions _options = System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase;
            internal int _handle = 0;
            internal string _name = "";
            #endregion

            #region Constructors & Cleanup

            /// <summary>
            /// Construct a new generic packet.  This is the constructor the IDE will use.
            /// </summary>
            public Packet() { }

            /// <summary>
            /// Construct a new packet.  This packet will have no name, use a default RegexOptions, will be disabled by default,
            /// and will have an empty expression ("") that must be set manually.
            /// </summary>
            internal Packet(DataMatchPacket owner)
            {
                this._owner = owner;
            }
            #endregion

            #region Properties

            internal DataMatchPacket Owner
            {
                get { return _owner; }
                set { this._owner = value; }
            }

            /// <summary>
            /// The name of the packet.  It must be non-empty and unique within the collection.
            /// </summary>
            public string Name
            {
                get { return _name; }
                set
                {
                    if (value == null || value.Length == 0)
                        throw new System.ArgumentNullException("Packet.Name cannot be null or an empty string.");

                    // The uniqueness check runs only when the name changes and the packet has an
                    // owner. A packet that is not owned accepts any non-empty name.
                    if (_name != value)
                    {
                        if (_owner != null)
                        {
                            //make sure that a packet doesn't have this name already
                            _owner.CheckPacketName(value);
                        }
                        _name = value;
                    }
                }
            }

            /// <summary>
            /// Toggles the packet enabled/disabled setting
            /// </summary>
            public bool Enabled
            {
                get { return _enabled; }
                set
                {
                    // The regex is rebuilt and the change logged only on a real change, and only
                    // for an owned packet.
                    if (_enabled != value)
                    {
                        _enabled = value;
                        if (_owner != null)
                        {
                            try
                            {
                                ToggleEnabled();
                            }
                            catch
                            {
                                _enabled = false;
                                throw;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Toggles the packet expression.
            /// This will cause Enabled to be toggled.
            /// </summary>
            [DefaultValue("")]
            public string Expression
            {
                get { return _expression; }
                set
                {
                    // Setting a new expression on a disabled packet just stores it. ToggleEnabled
                    // then takes its disabled branch and logs a Disable entry.
                    if (_expression != value)
                    {
                        _expression = value;
                        ToggleEnabled();
                    }
                }
            }

            /// <summary>
            /// Toggles the RegexOptions used when instantiating the expression.
            /// </summary>
            [DefaultValue(System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
            public System.Text.RegularExpressions.RegexOptions Options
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

            /// <summary>
            /// The handle of this packet.  It is generated sequentially automatically.
            /// </summary>
            public int Handle
            {
                get { return this._handle; }
            }

            #endregion

            #region Hidden Methods

            /// <summary>
            /// Sets the name without the non-empty and uniqueness checks. Add uses it for names
            /// that NextPacketName has already made unique.
            /// </summary>
            internal void SetName(string name)
            {
                this._name = name;
            }

            #endregion

            #region Misc Member Functions
            internal void ToggleEnabled()
            {
                // The value of _enabled decides the action. Callers set _enabled first and then
                // call this method to build or drop the regex.
                if (_enabled)
                {
                    //throw an error if there is a bad packet and make sure we don't enable it
                    if (_expression == null || _expression.Length == 0)
                    {
                        throw new ComPortException(ErrorCodes.InvalidDataPacket);
                    }
                    // Changing the expression or the options on an enabled packet recompiles the
                    // regex here. An invalid pattern throws from the Regex constructor, after
                    // _enabled has already been set to true.
                    _regex = new System.Text.RegularExpressions.Regex(_expression, _options);

                    if (_owner != null)
                    {
                        // _NextMatchPos is -1 except while a match event is being raised. Outside
                        // a match the packet starts at the current end of the buffer, so data that
                        // arrived before it was enabled is never matched.
                        if (_owner._NextMatchPos < 0)
                            _lastMatch = _owner.dataPackets._buffer.Length;  //set the match pointer to the end of the current buffer
                        else
                            _lastMatch = _owner._NextMatchPos;  //offset the rest by the length of the last match
                    }

                    if ((_owner != null) && (_owner._Port != null))
                        ((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Enable, Handle, Misc.StringToBytes(_expression));
                }
                else
                {
                    _regex = null;

                    if ((_owner != null) && (_owner._Port != null))
                        ((ILoggable)_owner._Port).Log.AddDebugEntry(DebugLogType.DataPacket, DebugLogSubType.Disable, Handle);
                }
            }

            public override string ToString()
            {
                return String.Format("{0}, {1}, {2}", _name, _expression, _enabled);
            }


            #endregion
        }
        #endregion
    }
    #endregion
}
