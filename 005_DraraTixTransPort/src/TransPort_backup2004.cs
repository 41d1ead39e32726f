/*
 * Declares a networking component library: a design-time base component, endpoint and logging
 * option helpers, a regex packet-matching collection, timers, event argument types and the
 * WinsockPort and WinsockServer components. Most of the working logic sits in property setters.
 * IPEndPointHelper rebuilds its IPEndPoint whenever Address or Port is assigned.
 * WinsockServerLogOptions stores header, footer and sharing changes under a lock and pushes them
 * back to its owning WinsockServer. WinsockPort keeps options such as Telnet handling as string
 * entries in its Tweaks table, and both components build an Identity string from a class name and
 * an instance number.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.CompactFramework.Design;

namespace DraraTix.TransPort
{
	#region Component templates

	[DesktopCompatible(true)]
	[DesignTimeVisible(false)]
	public abstract partial class
	TransPortBaseComponent : Component
	{
		public TransPortBaseComponent()
		{
		}

		/// <summary>
		/// About is hidden from designer serialization and marked design-only, so it shows in the
		/// property grid under About with its custom editor but is never written into generated
		/// initialization code.
		/// </summary>
		[
			DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
			Category("About"),
			Description("The version of the assembly."),
			DesignOnly(true),
			Editor(@"
          DraraTix.TransPort.Design.AboutEditor, 
          TransPort2006.Design, 
          Version=3.0.0.0, 
          Culture=neutral, 
          PublicKeyToken=4bc5eb9a373f42a1
        ", @"
          System.Drawing.Design.UITypeEditor,
          System.Drawing,
          Version=2.0.0.0,
          Culture=neutral,
          PublicKeyToken=b03f5f7f11d50a3a
        ")
		]

		public string About
			{
				get
				{
					return Version.ToString();
				}
			}
	}
	#endregion

	#region Config classes

	public partial class IPEndPointHelper
	{
		/// <summary>
		/// Shared wildcard endpoint for any address and port 0. The default constructor and
		/// SaveValue both reuse it, so every helper left on Any with port 0 refers to this one
		/// instance rather than a new object.
		/// </summary>
		static IPEndPoint bound00 = new IPEndPoint(IPAddress.Any, 0);

		/// <summary>
		/// Starts at the shared wildcard endpoint until Address or Port is assigned.
		/// </summary>
		public IPEndPointHelper()
		{
			source = bound00;
		}

		/// <summary>
		/// Wraps an existing endpoint and raises semaphore, which the default constructor leaves at
		/// its default false.
		/// </summary>
		public IPEndPointHelper(IPEndPoint ep)
		{
			semaphore = true;
			source = ep;
		}

		bool semaphore;
		IPEndPoint source;

		/// <summary>
		/// Rebuilds source from host and port after either one changes. A null host or the literal
		/// text "Any" maps to IPAddress.Any. Any other host is parsed as a numeric address first
		/// and, if parsing throws, resolved by name. A port outside 0..65535 makes the IPEndPoint
		/// constructor throw out of this method on every path.
		/// </summary>
		void SaveValue()
		{
			if(host == null || host == "Any")
			{
				// Example: host "Any" with port 0 yields bound00 itself, while host "Any" with
				// port 80 yields a fresh endpoint on IPAddress.Any with port 80.
				if(port == 0)
				{
					source = bound00;
				}
				else
				{
					source = new IPEndPoint(IPAddress.Any, port);
				}
			}
			else
			{
				// A dotted-quad string parses here directly; a domain name makes IPAddress.Parse
				// throw and falls to the catch below.
				try
				{
					source = new IPEndPoint(IPAddress.Parse(host), port);
				}
				catch
				{
					// Only the first entry of the resolved AddressList is used. If resolution
					// fails or returns no addresses, the exception leaves this method before
					// source is assigned, so the previous endpoint stays in place.
					IPHostEntry ipe;
					ipe = Dns.Resolve(host);
					// Round-trips the resolved address through its text form to build the
					// IPAddress placed in the endpoint.
					IPAddress ip = IPAddress.Parse(ipe.AddressList[0].ToString());
					source = new IPEndPoint(ip, port);
				}
			}
		}

		/// <summary>
		/// Setting Address re-derives the endpoint at once with the current port. Setting Address
		/// and then Port therefore builds the endpoint twice, the first time with the old port.
		/// </summary>
		[Description("The IP Address in either dotted-quad or domain-name notation.")]
		[RefreshProperties(RefreshProperties.All)]
		public string Address
		{
			set
			{
				host = value;
				SaveValue();
			}
		}

		/// <summary>
		/// Like Address, every assignment re-runs SaveValue; with a domain-name host this repeats
		/// the DNS lookup on each call.
		/// </summary>
		[Description("The TCP port number.")]
		[RefreshProperties(RefreshProperties.All)]
		public int Port
		{
			set
			{
				port = value;
				SaveValue();
			}
		}
	}

	
	public partial class WinsockServerLogOptions
	{
		#region Constructor

		/// <summary>
		/// Stores the owning server, which every setter below calls back through UpdateAll, so a
		/// null owner makes those setters throw NullReferenceException. The default header and
		/// footer keep their #-prefixed tokens as literal text in this class.
		/// </summary>
		public WinsockServerLogOptions(WinsockServer p_owner)
		{
			owner = p_owner;

			// Defaults are written under the same noOneUse lock that the setters take.
			lock(noOneUse)
			{
				header = "Connection established: " 
					+ "#TS #LocalIPAddress:#LocalPort"
					+ " -> "
					+ "#RemoteIPAddress:#RemotePort";
				footer = "Connection closed: " 
					+ "#TS #LocalIPAddress:#LocalPort"
					+ " -> "
					+ "#RemoteIPAddress:#RemotePort";
			}
		}
		#endregion

		[NotifyParentProperty(true)]
		[Description("Whether the WinsockPorts are to write to the same log file.")]
		[RefreshProperties(RefreshProperties.All)]
		public bool Shared
		{
			set
			{
				// Each setter here follows the same order under noOneUse: store the value, raise
				// updateLogAll, then call owner.UpdateAll while still holding the lock. This keeps
				// another setter of this class on a different thread from changing a second option
				// between the store and the refresh.
				lock(noOneUse)
				{
					shared = value;
					updateLogAll = true;

					owner.UpdateAll();
				}
			}
		}

		/// <summary>
		/// Header and Shared use RefreshProperties.All, so the designer re-reads all properties
		/// after a change.
		/// </summary>
		[NotifyParentProperty(true)]
		[Description("Header template used to delimit the DebugLog entries for a port.")]
		[RefreshProperties(RefreshProperties.All)]
		public string Header
		{
			set
			{
				lock(noOneUse)
				{
					header = value;
					updateLogAll = true;

					owner.UpdateAll();
				}
			}
		}

		/// <summary>
		/// With RefreshProperties.None the property grid does not re-query other properties after
		/// Footer changes, though UpdateAll still runs.
		/// </summary>
		[NotifyParentProperty(true)]
		[Description("Footer template used to delimit the DebugLog entries for a port.")]
		[RefreshProperties(RefreshProperties.None)]
		public string Footer
		{
			set
			{
				lock(noOneUse)
				{
					footer = value;
					updateLogAll = true;

					owner.UpdateAll();
				}
			}
		}
	}
	#endregion

	#region Log classes

	public partial class DebugLogRecord
	{
		public DebugLogRecord( DebugLogType type, DebugLogSubType subtype, int timeout, byte[] data)
		{
		}

		/// <summary>
		/// Builds the raw bytes from a string by casting each char to a byte, which keeps only the
		/// low 8 bits: 'A' (65) stays 65, while a char of 0x263A becomes 0x3A. The array has one
		/// byte per char, so its length equals str.Length, and a null str throws on str.Length.
		/// </summary>
		public DebugLogRecord(string str,
							DebugLogType type,
							DebugLogSubType subtype,
							int extra)
		{
			// Records built from a string are marked non-literal.
			literal = false;
			rawdata = new byte[str.Length];

			int i;
			char[] ch = str.ToCharArray();
			for(i = 0; i < ch.Length;i++)
			{
				rawdata[i] = (byte)ch[i];
				}
		}


		public DebugLogType Type{set{}}

		public DebugLogSubType SubType{set{}}

		public double TimeStamp{set{}}

		public bool Literal{set{}}
	}
	#endregion

	#region DataMatchPacket

	[DesktopCompatible(true)]
	[DesignTimeVisibleAttribute(true)]
	public partial class DataMatchPacket
	{
		#region DataMatchPacket.DataPacketCollection

		
		public partial class
		DataPacketCollection : CollectionBase
		
		{
			/// <summary>
			/// Stores Index in idx before the list assignment, so NextHandle reports this index
			/// even when List[Index] then throws for an index outside 0..Count-1.
			/// </summary>
			public Packet this[int Index]
			{
				set
				{
					idx = Index;
					List[Index] = value;
				}
			}
			
			/// <summary>
			/// Linear search by Name using case-sensitive string equality. With duplicate names the
			/// first in list order wins, and no match returns null rather than throwing.
			/// </summary>
			public Packet this[string Index]
			{
				get
				{
					foreach(Packet dp in List)
					{
						if(dp.Name == Index)
						{
							return dp;
						}
					}
					return null;
				}
			}

			/// <summary>
			/// Returns the last index written through the integer indexer; lookups by name do not
			/// change it.
			/// </summary>
			public int NextHandle
			{
				get
				{
					return idx;
				}
			}

			public void Clear()
			{
			}
			
			public void Remove(int Index)
			{
			}

			public void Remove(string Name)
			{
			}


			protected internal void RemoveSafely(int Index)
			{
			}
			
			// Modifiers

			public void EnableAll()
			{
				// Sets Enabled on each packet in list order; each element is cast to Packet by the
				// foreach, and an empty collection does nothing.
				foreach(Packet p in List)
				{
					p.Enabled = true;
				}
			}
			
			public void DisableAll()
			{
				foreach(Packet p in List)
				{
					p.Enabled = false;
				}
			}

			/// <summary>
			/// Records the DataMatchPacket this collection belongs to in parent; only the setter is
			/// exposed.
			/// </summary>
			public DataMatchPacket Owner
			{
				set
				{
					parent = value;
				}
			}

			/// <summary>
			/// Index must lie within 0..Count-1, otherwise the List indexer throws
			/// ArgumentOutOfRangeException.
			/// </summary>
			public void SetOptions(int Index, RegexOptions Options)
			{
				Packet p = (Packet)List[Index];
				p.Options = Options;
			}

			public void SetOptions(string Name, RegexOptions Options)
			{
				// Resolved through the name indexer, which returns null for an unknown name, so
				// the next line then throws NullReferenceException.
				Packet p = this[Name];
				p.Options = Options;
			}
		}
			#endregion

		public class Packet
		{
			string name;

			public int Handle
			{
				get
				{
					return 0;
				}
			}

			/// <summary>
			/// Name can be set by any caller but read only within this assembly; the collection's
			/// name indexer compares against it.
			/// </summary>
			public string Name{internal get{ return name; } set{ name = value; } }
			public bool Enabled{set{} }

			public string Expression{set{} }

			public RegexOptions Options{set{} }
		}

		public DataMatchPacket(IPort p)
		{
		}


		[Description("The size of the DataMatchPacket's internal buffer.")]
		public int BufferSize
		{
			set
			{
			}
		}

		[Browsable(true)]
		[Editor(@"
          DraraTix.TransPort.Design.DataPacketEditor,
          TransPort2006.Design,
          Version=3.0.0.0,
          Culture=neutral,
          PublicKeyToken=4bc5eb9a373f42a1
        ", @"
          System.Drawing.Design.UITypeEditor,
          System.Drawing,
          Version=2.0.0.0,
          Culture=neutral,
          PublicKeyToken=b03f5f7f11d50a3a
        ")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public DataPacketCollection Packets
		{
			// Returns the collection held in packets itself. Content serialization makes the
			// designer write its items instead of assigning a new collection.
			get
			{
				return packets;
			}
		}
	}
	#endregion

	#region Timer classes
	
	public class
	TimerCollection : CollectionBase
	{
		public TimerTrigger this[int Index]
		{
			get
			{
				return null;
			}
		}
		
		public void Remove(int Index)
		{
		}

		public void Reset(int Index)
		{
		}

		public void Enable(int Index)
		{
		}
		public void Disable(int Index)
		{
		}
	}	

	public class TimerTrigger
	{
		public TimerTrigger(TimeSpan Duration)
		{
		}

		public TimerTrigger(TimeSpan Duration, bool Enabled)
		{
		}

		public TimerTrigger(TimeSpan Duration, bool Enabled, bool AutoReenable)
		{
		}

		public bool AutoReenable{set{} }

		public DateTime Timeout
		{
			get
			{
				return DateTime.MinValue;
			}
		}

		public bool Enabled{set{} }

		public TimeSpan Duration{set{} }

		public int Handle
		{
			get
			{
				return 0;
			}
		}
	}
	#endregion

	#region Tweaks

	/// <summary>
	/// A plain Hashtable mapping option names to values; WinsockPort.Telnet stores its setting here
	/// under TELNET_IAC_HANDLER.
	/// </summary>
	public class Tweaks : Hashtable
	{
		public Tweaks()
		{
		}
	}
	#endregion

	#region Event argument classes

	public class DataAvailEventArgs : EventArgs
	{
		public DataAvailEventArgs()
		{
		}

		public int Size
		{
			get
			{
				return 0;
			}
		}
	}

	public class PortOpenCloseEventArgs : EventArgs
	{
		public PortOpenCloseEventArgs()
		{
		}

		public bool Open
		{
			get
			{
				return false;
			}
		}
	}

	public class DataMatchEventArgs : EventArgs
	{
		public DataMatchEventArgs()
		{
		}

		public DataMatchPacket.Packet Packet
		{
			get
			{
				return null;
			}
		}

		public int Handle
		{
			get
			{
				return 0;
			}
		}

		public Match Match
		{
			get
			{
				return null;
			}
		}
	}

	public class TimerExpiredEventArgs : EventArgs
	{
		public TimerExpiredEventArgs()
		{
		}

		public int Handle
		{
			get
			{
				return 0;
			}
		}

		public TimerTrigger TimerTrigger
		{
			get
			{
				return null;
			}
		}
	}

	public class CaptureStreamErrorEventArgs : EventArgs
	{
		public CaptureStreamErrorEventArgs(Stream CapturedStream, Exception Exception)
		{
		}

		public Stream CapturedStream
		{
			get
			{
				return null;
			}
		}

		public Exception Exception
		{
			get
			{
				return null;
			}
		}
	}

	public class PortExceptionEventArgs : EventArgs
	{
		public PortExceptionEventArgs(Exception Exception)
		{
		}

		public Exception Exception
		{
			get
			{
				return null;
			}
		}
	}

	public class ReadDataFilterEventArgs : EventArgs
	{
		public ReadDataFilterEventArgs(byte[] Data)
		{
		}

		public byte[] UnfilteredData
		{
			get
			{
				return null;
			}
		}

		public byte[] FilteredData{set{} }
	}

	public class WriteDataFilterEventArgs : EventArgs
	{
		public WriteDataFilterEventArgs(byte[] Data)
		{
		}

		public byte[] UnfilteredData{set{} }

		public byte[] FilteredData
		{
			get
			{
				return null;
			}
		}
	}
	#endregion

	#region Notification classes

	public class PutNotifyResult
	{
		public PutNotifyResult()
		{
		}

		public object AsyncState
		{
			get
			{
				return null;
			}
		}

		public bool CompletedSynchronously
		{
			get
			{
				return false;
			}
		}

		public WaitHandle AsyncWaitHandle
		{
			get
			{
				return null;
			}
		}

		public bool IsCompleted
		{
			get
			{
				return false;
			}
		}

		public ResetEvent ResetEvent
		{
			get
			{
				return null;
			}
		}
	}

	public class ResetEvent
	{
		public ResetEvent(bool InitialState, bool ManualReset)
		{
		}

		public IntPtr Handle{set{} }

		public bool IsManualResetEvent
		{
			get
			{
				return false;
			}
		}

		public void Dispose()
		{
		}

		public void Close()
		{
		}

		public void Set()
		{
		}

		public void Reset()
		{
		}
	}
	#endregion

	#region WinsockPort
	
	[ToolboxBitmap("typeof(DraraTix.TransPort.WinsockPort)")]
	[DesktopCompatible(true)]
	[DesignTimeVisibleAttribute(true)]
	public partial class
	WinsockPort : TransPortBaseComponent
	{
		#region Constructor

		public WinsockPort()
		{
		}
		#endregion
		#region Properties
		
		[Description("The size of the input buffer")]
		[Category("Port configuration")]
		public int InputBufferSize
		{
			set
			{
				// The field is updated before OnInputBufferSizeChanged runs, so the handler reads
				// the new size from the field; OutputBufferSize below uses the same order.
				inputBufferSize = value;
				OnInputBufferSizeChanged();
			}
		}

		[Description("The size of the output buffer.")]
		[Category("Port configuration")]
		public int OutputBufferSize
		{
			set
			{
				outputBufferSize = value;
				OnOutputBufferSizeChanged();
			}
		}


		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int InterCharDelay
		{
			set
			{
				// Unlike the buffer sizes, the handler runs before the store. It receives the new
				// delay as an argument while interCharDelay still holds the old one, and if it
				// throws, the old delay is kept.
				OnInterCharDelayChanged(value);
				interCharDelay = value;
			}
		}
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Listening
		{
			get
			{
				return false;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object Tag
		{
			set
			{
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string Identity
		{
			get
			{
				// Joins className and identity with an underscore: a className of WinsockPort and
				// an identity of 3 give WinsockPort_3.
				return className + "_" + identity.ToString();
			}
		}

		[Description("A DebugLog used to record activity")]
		[Category("Debugging")]
		[TypeConverter(@"
        DraraTix.TransPort.Design.DebugLogConverter,
        TransPort2006.Design,
        Version=3.0.0.0,
        Culture=neutral,
        PublicKeyToken=4bc5eb9a373f42a1
      ")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IDebugLog Log
		{
			get
			{
				return null;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DataMatchPacket DataPacket
		{
			get
			{
				return null;
			}
		}

		[Browsable(false)]
		[Description("An instance of a timer class")]
		[Category("Port configuration")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public TimerCollection Timers
		{
			get
			{
				return null;
			}
		}
		

		[Description("The address of the remote system.")]
		[Category("Port configuration")]
		[TypeConverter(@"
        DraraTix.TransPort.Design.IPEndPointConverter,
        TransPort2006.Design,
        Version=3.0.0.0,
        Culture=neutral,
        PublicKeyToken=4bc5eb9a373f42a1
      ")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IPEndPointHelper RemoteAddress
		{
			get
			{
				return null;
			}
		}

		[Description("The local address used for the connection.")]
		[Category("Port configuration")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[TypeConverter(@"
        DraraTix.TransPort.Design.IPEndPointConverter,
        TransPort2006.Design,
        Version=3.0.0.0,
        Culture=neutral,
        PublicKeyToken=4bc5eb9a373f42a1
      ")]
		public IPEndPointHelper LocalAddress
		{
			get
			{
				return null;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string LocalIPAddress
		{
			get
			{
				return "";
			}
		}
		
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public WinsockServer Owner
		{
			get
			{
				return null;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int ServerIndex
		{
			get
			{
				return 0;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Connected
		{
			get
			{
				return false;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Open
		{
			set
			{
			}
		}

		[Description("Enables handling of incoming Telnet IAC characters.")]
		[Category("Port configuration")]
		public bool Telnet
		{
			set
			{
				// Each assignment overwrites the single TELNET_IAC_HANDLER entry with IAC_ON or
				// IAC_OFF, so the key stays present once set. Because this writes the tweaks field
				// directly rather than through the Tweaks property, it does not set configurable.
				if(value)
				{
					tweaks["TELNET_IAC_HANDLER"] = "IAC_ON";
				}
				else
				{
					tweaks["TELNET_IAC_HANDLER"] = "IAC_OFF";
				}
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool UseReceiveThread
		{
			set
			{
			}
		}

		[Description("Configurable tweak definitions.")]
		[Category("Port configuration")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public Tweaks Tweaks
		{
			get
			{
				// Any read of Tweaks, even one that changes nothing, marks the port as
				// configurable before returning the live table, so callers edit the port's own
				// entries.
				configurable = true;
				return tweaks;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Match WaitForLastMatch
		{
			get
			{
				return null;
			}
		}
		
		#endregion
		#region Events

		protected override void Dispose(bool disposing)
		{
			// Passes disposal straight to Component.Dispose(bool) with the same flag.
			base.Dispose (disposing);
		}
		[Description("Occurs when a Winsock error is raised.")]
		public event WinsockErrorEventHandler WinsockError
		{
			add
			{
				}
			remove
			{
				}
		}
		
		[Description("Occurs when a DataMatchPacket finds a match in the data stream.")]
		public event DataMatchEventHandler DataPacketMatch
		{
			add
			{
			}
			remove
			{
			}
		}

		[Description("Occurs when a Timer expires.")]
		public event TimerExpiredEventHandler TimerExpired
		{
			add
			{
			}
			remove
			{
			}
		}

		[Description("Occurs when data is being sent to the output buffer.")]
		public event DataSendingEventHandler DataSending
		{
			add
			{
			}
			remove
			{
			}
		}


		[Description("Occurs when data is received, prior to processing by the WinsockPort.")]
		public event ReadDataFilterEventHandler ReadDataFilter
		{
			add
			{
			}
			remove
			{
			
			}
		}
		
		[Description("Occurs immediately before data is sent to the output buffer.")]
		public event WriteDataFilterEventHandler WriteDataFilter
		{
			add
			{
			}
			remove
			{
			}
		}

		[Description("Occurs when data is read from the Winsock port.")]
		public event DataAvailEventHandler DataAvail
		{
			add
			{
			}
			
			remove
			{
			}
		}

		[Description("Occurs when a Capture operation detects an error.")]
		public event CaptureStreamErrorEventHandler CaptureStreamError
		{
			add
			{
			}

			remove
			{
			}
		}
		[Description("Occurs when the output buffer is empty.")]
		public event OutputBufferEmptyEventHandler OutputBufferEmpty
		{
			add
			{
			}
			
			remove
			{
			}
		}

		[Description("Occurs when the port is opened and closed (i.e. when a connection is established)")]
		public event PortOpenCloseEventHandler PortOpenClose
		{
			add
			{
			}

			remove
			{
			}
		}

		[Description("Occurs when the port begins closing")]
		public event PortClosingEventHandler PortClosing
		{
			add
			{
			}

			remove
			{
			}
		}
		[Description("Occurs when an otherwise untrappable exception is thrown.")]
		public event PortExceptionEventHandler PortException
		{
			add
			{
			}

			remove
			{
			}
		}
		[Description("Occurs when a client attempts to connect.")]
		public event ClientAcceptEventHandler ClientAccept
		{
			add
			{
			}

			remove
			{
			}
		}
		#endregion
		#region Custom Events

		[Description("Occurs when a Capture operation detects an error.")]
		protected virtual void OnCaptureStreamError(CaptureStreamErrorEventArgs e)
		{
		}
		#endregion
		#region Native methods

		public void Dispose()
		{
		}

		public void DoDataPacketMatch(DataMatchEventArgs e)
		{

		}

		public void ResetLocalAddress()
		{
		}

		public void Connect(IPEndPoint Address)
		{
		}

		public void Connect()
		{
		}

		public void Disconnect()
		{
		}


		public void ReleaseCapture(int Index)
		{
		}
		

		public void ReleaseAllCaptures()
		{
		}


		#endregion
		#region DLL funcs

		protected void DoCapture(DataAvailEventArgs e)
		{
		}
		#endregion
	}
	#endregion

	#region WinsockServer

	[DesktopCompatible(true)]
	[ToolboxBitmap("typeof(DraraTix.TransPort.WinsockServer)")]
	[DesignTimeVisible(true)]
	public partial class
	WinsockServer : TransPortBaseComponent
	{
		#region Constructor
		public WinsockServer()
		{
			}
		#endregion
		
		#region Properties
		[Category("Port configuration")]
		[Description("The local address used for the connection.")]
		[TypeConverter(@"
        DraraTix.TransPort.Design.IPEndPointConverter,
        TransPort2006.Design,
        Version=3.0.0.0,
        Culture=neutral,
        PublicKeyToken=4bc5eb9a373f42a1
      ")]
		public IPEndPointHelper LocalAddress
		{
			get
			{
				return null;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string LocalIPAddress
		{
			get
			{
				return "";
			}
		}


		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Listening
		{
			get
			{
				return false;
			}
		}
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int ConnectionCount
		{
			get
			{
				return 0;
			}
		}

		[Category("Port configuration")]
		[Description("Determines the maximum number of active connections to allow.")]
		public int ConnectionLimit
		{
			set
			{
				// Only a real change triggers the handler, and it receives the limit in force
				// before the change. Moving from 10 to 20 calls OnConnectionLimitChanged(10) and
				// then stores 20, while setting 10 again does nothing.
				if(connectionLimit != value)
				{
					OnConnectionLimitChanged(connectionLimit);
					connectionLimit = value;
				}
			}
		}
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string Identity
		{
			get
			{
				return className + "_" + identity.ToString();
			}
		}
		[Category("Debugging")]
		[Description("A DebugLog used to record activity.")]
		[TypeConverter(@"
        DraraTix.TransPort.Design.DebugLogConverter,
        TransPort2006.Design,
        Version=3.0.0.0,
        Culture=neutral,
        PublicKeyToken=4bc5eb9a373f42a1
      ")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IDebugLog Log
		{
			get
			{
				return null;
			}
		}
		[Category("Debugging")]
		[Description("Controls the behavior of the DebugLog when shared among all connections.")]
		[TypeConverter(@"
        DraraTix.TransPort.Design.WinsockServerLogOptionsConverter,
        TransPort2006.Design,
        Version=3.0.0.0,
        Culture=neutral,
        PublicKeyToken=4bc5eb9a373f42a1
      ")]
		public WinsockServerLogOptions LogOptions
		{
			get
			{
				return null;
			}
		}
		[Category("Port configuration")]
		[Description("Provides a template WinsockPort to apply to new connections.")]
		public WinsockPort TemplatePort
		{
			set
			{
				// Keeps the caller's WinsockPort reference as given, so later changes to that
				// object are visible through template.
				template = value;
				} 
		}
		[Category("Port configuration")]
		[Description("Provides a template Protocol to apply to new connections.")]
		public Protocol TemplateProtocol
		{
			set
			{
				// Keeps the caller's Protocol reference as given, in the same way as TemplatePort.
				templateProto = value;
			} 
		}
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public WinsockPort[] PortArray
		{
			get
			{
				return null;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Protocol[] ProtocolArray
		{
			get
			{
				return null;
			}
		}

		#endregion
		#region Events

		[Description("Occurs when a Winsock error is raised.")]
		public event WinsockErrorEventHandler WinsockError
		{
			add
			{
				}
			remove
			{
				}
		}

		[Description("Occurs when a client attempts to connect.")]
		public event ClientAcceptEventHandler ClientAccept
		{
			add
			{
				}
			remove
			{
				}
		}

		[Description("Occurs when a client connection attempt is accepted.")]
		public event ClientAcceptedEventHandler ClientAccepted
		{
			add
			{
				}
			remove
			{
				}
		}

		[Description("Occurs when a client connection terminates.")]
		public event ClientDisconnectedEventHandler ClientDisconnected
		{
			add
			{
				}
			remove
			{
				}
		}

		[Description("Occurs when the ConnectionLimit has been reached.")]
		public event ConnectionLimitReachedEventHandler ConnectionLimitReached
		{
			add
			{
				}
			remove
			{
				}
		}
		#endregion
		#region Native methods

		protected override void Dispose(bool disposing)
		{
		}

		public void StopListening()
		{
		}


		public void DisconnectAll()
		{
		}
		

		public void ClientOpenClose(object o, PortOpenCloseEventArgs e)
		{
		}
		#endregion
	}
	#endregion
}
