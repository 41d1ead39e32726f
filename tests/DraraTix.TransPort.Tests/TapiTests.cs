/*
 * Exercises TapiDevice on a serial line: a SerialPeer's path is put in TRANSPORT_TAPI_LINE before
 * the device is created, the device drives a ComPort, and the test writes modem replies or remote
 * data from the peer's side. The Modem fixture records call-state names, connect and disconnect
 * counts and received text from event handlers, guarding them with locks and Interlocked since
 * they may run on other threads, while WaitUntil polls them. Tests cover dialing and hanging up,
 * answering on a given ring with caller id, and a manual mode in which AnswerAsModem, on a
 * background thread, replies to AT commands like a Hayes modem.
 */
using System;
using System.Text;
using System.Threading;
using DraraTix.TransPort;
using DraraTix.TransPort.Structs;
using Xunit;

namespace DraraTix.TransPort.Tests
{
	/// <summary>
	/// The stand-in's line device (TRANSPORT_TAPI_LINE) is a SerialPeer's pty; its TCP far end
	/// plays the remote party, or the modem itself in manual mode.
	/// </summary>
	public class TapiTests
	{
		/// <summary>
		/// Reuses the sleep-based poll of WinsockTests, which pumps no messages.
		/// </summary>
		static bool WaitUntil(Func<bool> condition) { return WinsockTests.WaitUntil(condition); }

		sealed class Modem : IDisposable
		{
			public readonly SerialPeer Peer = new SerialPeer();
			public readonly ComPort Port = new ComPort();
			public readonly TapiDevice Tapi;
			readonly StringBuilder _states = new StringBuilder(), _received = new StringBuilder();
			public int Connected, Disconnected;
			public LineDisconnectMode Reason;

			public Modem()
			{
				// The variable is set before the TapiDevice is built and cleared in Dispose, so
				// each Modem binds the line to its own peer.
				Environment.SetEnvironmentVariable("TRANSPORT_TAPI_LINE", Peer.Path);
				Tapi = new TapiDevice();
				Tapi.SelectedDevice = "TransPort Modem";
				Tapi.Port = Port;
				// Each state is appended with a trailing comma, so a full dial reads
				// "Dialing,Proceeding,Connected,".
				Tapi.CallStateChanged += (s, e) => { lock (_states) _states.Append(e.LineCallState + ","); };
				Tapi.Connected += (s, e) => Interlocked.Increment(ref Connected);
				// Reason is written before the count rises, so a waiter that sees the new count
				// reads this call's reason.
				Tapi.Disconnected += (s, e) => { Reason = e.DisconnectReason; Interlocked.Increment(ref Disconnected); };
				// Only the first Size bytes of the data buffer are decoded.
				Port.DataAvail += (s, e) => { lock (_received) _received.Append(Encoding.ASCII.GetString(e.Data(), 0, e.Size)); };
			}

			public string States { get { lock (_states) return _states.ToString(); } }
			public string Received { get { lock (_received) return _received.ToString(); } }

			public void Dispose()
			{
				// The device goes before the port it uses, and the peer last.
				Tapi.Dispose();
				Port.Dispose();
				Peer.Dispose();
				Environment.SetEnvironmentVariable("TRANSPORT_TAPI_LINE", null);
			}
		}

		[Fact]
		public void DialConnectsCarriesDataAndHangsUp()
		{
			using (var m = new Modem())
			{
				// The device list holds exactly one entry, named as selected in the fixture.
				Assert.Equal("TransPort Modem", ((DeviceCapabilities)Assert.Single(m.Tapi.TapiDevices)).Name);
				Assert.Equal(TapiReply.OK, m.Tapi.Dial("5551234"));
				// Dial returns OK before the call is up; the states, the Connected event and the
				// open port arrive later.
				Assert.True(WaitUntil(() => m.States == "Dialing,Proceeding,Connected," && m.Connected == 1 && m.Port.Open));
				m.Port.Put("ping");
				Assert.Equal("ping", m.Peer.Read(4));
				m.Peer.Write("pong");
				Assert.True(WaitUntil(() => m.Received == "pong"));
				Assert.Equal(TapiReply.OK, m.Tapi.Hangup());
				// Hangup has closed the port by the time it returns, while the Disconnected event
				// may follow later.
				Assert.False(m.Port.Open);
				Assert.True(WaitUntil(() => m.Disconnected == 1));

				Assert.Equal(TapiReply.OK, m.Tapi.Dial("5551234"));
				Assert.True(WaitUntil(() => m.Connected == 2));
				var called = new ManualResetEvent(false);
				// The async form: both the callback and the wait handle must fire, and the state
				// object comes back unchanged.
				IAsyncResult ar = m.Tapi.BeginHangup(r => called.Set(), "state");
				Assert.True(ar.AsyncWaitHandle.WaitOne(5000) && called.WaitOne(5000));
				Assert.True(ar.IsCompleted);
				Assert.False(ar.CompletedSynchronously);	// it ran on a pool thread
				Assert.Equal("state", ar.AsyncState);
				Assert.True(WaitUntil(() => m.Disconnected == 2 && !m.Port.Open));
			}
		}

		[Fact]
		public void AnswersOnSecondRingWithCallerIdAndSeesRemoteHangup()
		{
			using (var m = new Modem())
			{
				// No CallerIdReceived handler: the properties still take the caller id.
				Assert.Equal(TapiReply.OK, m.Tapi.Answer(2));
				m.Peer.Write("RING\r\nNMBR = 5551234\r\nNAME = Bob\r\n");
				Assert.True(WaitUntil(() => m.Tapi.CallerIDName == "Bob"));
				Assert.Equal("5551234", m.Tapi.CallerIDNumber);
				// A pause shows that the first ring alone does not connect.
				Thread.Sleep(200);
				Assert.Equal(0, m.Connected);
				m.Peer.Write("RING\r\n");
				Assert.True(WaitUntil(() => m.States == "Offering,Accepted,Connected," && m.Connected == 1 && m.Port.Open));
				m.Peer.Write("hi");
				Assert.True(WaitUntil(() => m.Received == "hi"));
				// Closing the peer's TCP far end acts as the remote party hanging up.
				m.Peer.Far.Close();
				Assert.True(WaitUntil(() => m.Disconnected == 1 && !m.Port.Open));
			}
		}

		/// <summary>Plays a Hayes modem on the far end: OK to AT commands, CONNECT to ATD and ATA, BUSY to ATDT5550000.</summary>
		static void AnswerAsModem(SerialPeer peer, StringBuilder commands)
		{
			// Bytes gather until CR, which ends each command; the command is then logged with a
			// trailing semicolon and answered.
			var line = new StringBuilder();
			try
			{
				// Runs until the stream ends; a failing read, such as when the peer is disposed,
				// is swallowed so the thread ends quietly.
				for (int c; (c = peer.Stream.ReadByte()) >= 0; )
				{
					if (c != '\r') { line.Append((char)c); continue; }
					string s = line.ToString();
					lock (commands) commands.Append(s + ";");
					// ATDT5550000 gets BUSY, any other dial or ATA gets CONNECT 9600, anything
					// else OK; e.g. "ATZ" gets OK.
					peer.Write(s == "ATDT5550000" ? "\r\nBUSY\r\n" : s.StartsWith("ATD") || s == "ATA" ? "\r\nCONNECT 9600\r\n" : "\r\nOK\r\n");
					line.Length = 0;
				}
			}
			catch (Exception) { }
		}

		[Fact]
		public void ManualModeDrivesModemWithAtCommands()
		{
			using (var m = new Modem())
			{
				var commands = new StringBuilder();
				// An infinite timeout keeps the responder blocked in ReadByte instead of ending on
				// a read timeout.
				m.Peer.Stream.ReadTimeout = Timeout.Infinite;
				new Thread(() => AnswerAsModem(m.Peer, commands)) { IsBackground = true }.Start();
				// From the expected log below: each |-separated part is sent with an AT prefix
				// after the device's own ATQ0V1, so "Z|&C1\r" yields ATZ and AT&C1.
				m.Tapi.ModemInit = "Z|&C1\r";
				Assert.Equal(TapiReply.OK, m.Tapi.Dial("5550000"));
				Assert.True(WaitUntil(() => m.Disconnected == 1 && !m.Port.Open));
				// The BUSY reply ends the call with Busy as its reason.
				Assert.Equal(LineDisconnectMode.Busy, m.Reason);
				Assert.Equal(TapiReply.OK, m.Tapi.Dial("5551234"));
				Assert.True(WaitUntil(() => m.States.EndsWith("Dialing,Proceeding,Connected,") && m.Connected == 1));
				// Each dial repeats the whole init sequence before its own ATDT.
				lock (commands) Assert.Equal("ATQ0V1;ATZ;AT&C1;ATDT5550000;ATQ0V1;ATZ;AT&C1;ATDT5551234;", commands.ToString());
				// The far end hanging up drops DCD: the hangup must not run on the port's own thread.
				// The busy of the call before is not this call's reason.
				m.Peer.Far.Close();
				Assert.True(WaitUntil(() => m.Disconnected == 2 && !m.Port.Open));
				Assert.Equal(LineDisconnectMode.Normal, m.Reason);
			}
		}

		[Fact]
		public void ManualModeAnswersWithPlainCallerId()
		{
			using (var m = new Modem())
			{
				var commands = new StringBuilder();
				string number = null, name = null;
				m.Tapi.CallerIdReceived += (s, e) => { number = e.CallerIdNumber; name = e.CallerIdName; };
				m.Peer.Stream.ReadTimeout = Timeout.Infinite;
				new Thread(() => AnswerAsModem(m.Peer, commands)) { IsBackground = true }.Start();
				m.Tapi.ModemInit = "Z";
				// Only the init commands go out at first; ATA waits for the second ring.
				Assert.Equal(TapiReply.OK, m.Tapi.Answer(2));
				Assert.True(WaitUntil(() => { lock (commands) return commands.ToString() == "ATQ0V1;ATZ;"; }));
				Thread.Sleep(300); // the answer packet is set up after the OK
				m.Peer.Write("RING\r\n");
				// RingCount shows the first ring has been seen before the caller id arrives.
				Assert.True(WaitUntil(() => m.Tapi.RingCount == 1));
				m.Peer.Write("NMBR = 5551234\r\nNAME = CAROL\r\n");
				Assert.True(WaitUntil(() => name == "CAROL"));
				m.Peer.Write("RING\r\n");
				Assert.True(WaitUntil(() => m.Connected == 1));
				// ATA is sent once, after the second RING.
				lock (commands) Assert.Equal("ATQ0V1;ATZ;ATA;", commands.ToString());
				Assert.Equal("5551234", number);
				Assert.Equal("5551234", m.Tapi.CallerIDNumber);
				Assert.Equal("CAROL", m.Tapi.CallerIDName);
			}
		}
	}
}
