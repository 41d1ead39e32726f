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
		static bool WaitUntil(Func<bool> condition) { return WinsockTests.WaitUntil(condition); }

		sealed class Modem : IDisposable
		{
			public readonly SerialPeer Peer = new SerialPeer();
			public readonly ComPort Port = new ComPort();
			public readonly TapiDevice Tapi;
			readonly StringBuilder _states = new StringBuilder(), _received = new StringBuilder();
			public int Connected, Disconnected;

			public Modem()
			{
				Environment.SetEnvironmentVariable("TRANSPORT_TAPI_LINE", Peer.Path);
				Tapi = new TapiDevice();
				Tapi.SelectedDevice = "TransPort Modem";
				Tapi.Port = Port;
				Tapi.CallStateChanged += (s, e) => { lock (_states) _states.Append(e.LineCallState + ","); };
				Tapi.Connected += (s, e) => Interlocked.Increment(ref Connected);
				Tapi.Disconnected += (s, e) => Interlocked.Increment(ref Disconnected);
				Port.DataAvail += (s, e) => { lock (_received) _received.Append(Encoding.ASCII.GetString(e.Data(), 0, e.Size)); };
			}

			public string States { get { lock (_states) return _states.ToString(); } }
			public string Received { get { lock (_received) return _received.ToString(); } }

			public void Dispose()
			{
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
				Assert.Equal("TransPort Modem", ((DeviceCapabilities)Assert.Single(m.Tapi.TapiDevices)).Name);
				Assert.Equal(TapiReply.OK, m.Tapi.Dial("5551234"));
				Assert.True(WaitUntil(() => m.States == "Dialing,Proceeding,Connected," && m.Connected == 1 && m.Port.Open));
				m.Port.Put("ping");
				Assert.Equal("ping", m.Peer.Read(4));
				m.Peer.Write("pong");
				Assert.True(WaitUntil(() => m.Received == "pong"));
				Assert.Equal(TapiReply.OK, m.Tapi.Hangup());
				Assert.False(m.Port.Open);
				Assert.True(WaitUntil(() => m.Disconnected == 1));

				Assert.Equal(TapiReply.OK, m.Tapi.Dial("5551234"));
				Assert.True(WaitUntil(() => m.Connected == 2));
				var called = new ManualResetEvent(false);
				IAsyncResult ar = m.Tapi.BeginHangup(r => called.Set(), "state");
				Assert.True(ar.AsyncWaitHandle.WaitOne(5000) && called.WaitOne(5000));
				Assert.True(ar.IsCompleted);
				Assert.Equal("state", ar.AsyncState);
				Assert.True(WaitUntil(() => m.Disconnected == 2 && !m.Port.Open));
			}
		}

		[Fact]
		public void AnswersOnSecondRingWithCallerIdAndSeesRemoteHangup()
		{
			using (var m = new Modem())
			{
				string number = null, name = null;
				m.Tapi.CallerIdReceived += (s, e) => { if (e.CallerIdName == "Bob") { number = e.CallerIdNumber; name = e.CallerIdName; } };
				Assert.Equal(TapiReply.OK, m.Tapi.Answer(2));
				m.Peer.Write("RING\r\nNMBR = 5551234\r\nNAME = Bob\r\n");
				Assert.True(WaitUntil(() => name != null));
				Assert.Equal("5551234", number);
				Thread.Sleep(200);
				Assert.Equal(0, m.Connected);
				m.Peer.Write("RING\r\n");
				Assert.True(WaitUntil(() => m.States == "Offering,Accepted,Connected," && m.Connected == 1 && m.Port.Open));
				m.Peer.Write("hi");
				Assert.True(WaitUntil(() => m.Received == "hi"));
				m.Peer.Far.Close();
				Assert.True(WaitUntil(() => m.Disconnected == 1 && !m.Port.Open));
			}
		}

		/// <summary>Plays a Hayes modem on the far end: OK to AT commands, CONNECT to ATD.</summary>
		static void AnswerAsModem(SerialPeer peer, StringBuilder commands)
		{
			var line = new StringBuilder();
			try
			{
				for (int c; (c = peer.Stream.ReadByte()) >= 0; )
				{
					if (c != '\r') { line.Append((char)c); continue; }
					lock (commands) commands.Append(line + ";");
					peer.Write(line.ToString().StartsWith("ATD") ? "\r\nCONNECT 9600\r\n" : "\r\nOK\r\n");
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
				m.Peer.Stream.ReadTimeout = Timeout.Infinite;
				new Thread(() => AnswerAsModem(m.Peer, commands)) { IsBackground = true }.Start();
				m.Tapi.ModemInit = "Z|&C1\r";
				Assert.Equal(TapiReply.OK, m.Tapi.Dial("5551234"));
				Assert.True(WaitUntil(() => m.States == "Dialing,Proceeding,Connected," && m.Connected == 1));
				lock (commands) Assert.Equal("ATQ0V1;ATZ;AT&C1;ATDT5551234;", commands.ToString());
				// The far end hanging up drops DCD: the hangup must not run on the port's own thread.
				m.Peer.Far.Close();
				Assert.True(WaitUntil(() => m.Disconnected == 1 && !m.Port.Open));
			}
		}
	}
}
