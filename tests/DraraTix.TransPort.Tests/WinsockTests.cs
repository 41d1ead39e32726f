/*
 * Tests WinsockPort and WinsockServer over loopback TCP, with a plain TcpListener or TcpClient as
 * the other side. The cases cover connecting, sending, receiving and capture streams, refused
 * connections, a listener that screens clients, Telnet option stripping, a receive thread, block
 * sending, and a multi-client server with connection limits and a log file. WaitUntil and ReadAll
 * are internal so other test classes reuse them; FreePort and Collect serve only this class.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DraraTix.TransPort;
using Xunit;

namespace DraraTix.TransPort.Tests
{
	public class WinsockTests
	{
		internal static bool WaitUntil(Func<bool> condition, int ms = 5000)
		{
			// Polls every 20 ms without pumping messages; the condition is tested before the
			// deadline on each pass, so a condition true at expiry still wins.
			var until = DateTime.Now.AddMilliseconds(ms);
			while (!condition()) { if (DateTime.Now > until) return false; Thread.Sleep(20); }
			return true;
		}

		internal static string ReadAll(NetworkStream s, int count)
		{
			var buf = new byte[count];
			int n = 0;
			// Read may return fewer bytes than asked, so the loop keeps reading until count bytes
			// arrive; a 5 s stall throws.
			s.ReadTimeout = 5000;
			while (n < count) n += s.Read(buf, n, count - n);
			return Encoding.ASCII.GetString(buf);
		}

		static void Write(NetworkStream s, params byte[] bytes) { s.Write(bytes, 0, bytes.Length); }

		/// <summary>
		/// Binds port 0 to learn a port that is free now, then releases it for the test to bind or
		/// to connect to with nothing listening.
		/// </summary>
		static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		static StringBuilder Collect(IPort port)
		{
			var received = new StringBuilder();
			port.DataAvail += (s, e) => { lock (received) received.Append(Encoding.GetEncoding(28591).GetString(e.Data(), 0, e.Size)); };
			return received;
		}

		[Fact]
		public void ClientConnectsSendsReceivesAndCaptures()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			var capture = new MemoryStream();
			int opened = 0, closed = 0;
			using (var wp = new WinsockPort())
			{
				var received = Collect(wp);
				wp.PortOpenClose += (s, e) => { if (e.Open) opened++; else closed++; };
				wp.RemoteAddress.Address = "127.0.0.1";
				wp.RemoteAddress.Port = port;
				wp.Connect();
				Assert.True(wp.Connected);
				Assert.Equal(1, opened);
				using (var peer = listener.AcceptTcpClient())
				{
					// Captures stack: the first is released after a second is added, and each
					// handle names the capture to release, so only capture sees the later "pong".
					int released = wp.Capture(new MemoryStream());
					int handle = wp.Capture(capture);
					wp.ReleaseCapture(released);
					wp.Put("ping");
					Assert.Equal("ping", ReadAll(peer.GetStream(), 4));
					Write(peer.GetStream(), Encoding.ASCII.GetBytes("pong"));
					Assert.True(WaitUntil(() => received.ToString() == "pong"));
					wp.ReleaseCapture(handle);
					// The capture holds only received bytes; the sent "ping" is not in it.
					Assert.Equal("pong", Encoding.ASCII.GetString(capture.ToArray()));
					wp.Disconnect();
					Assert.False(wp.Connected);
					// Disconnect raises PortOpenClose once with Open false.
					Assert.Equal(1, closed);
				}
			}
			listener.Stop();
		}

		[Fact]
		public void ConnectToClosedPortRaisesWinsockError()
		{
			using (var wp = new WinsockPort())
			{
				int error = 0;
				wp.WinsockError += (s, e) => error = e.ErrorCode;
				wp.RemoteAddress.Address = "127.0.0.1";
				wp.RemoteAddress.Port = FreePort();
				wp.Connect();
				// A refused connect does not throw: it raises WinsockError with the SocketError
				// code and leaves the port unconnected.
				Assert.Equal((int)SocketError.ConnectionRefused, error);
				Assert.False(wp.Connected);
			}
		}

		[Fact]
		public void ListenRefusesOneClientThenAcceptsTheNext()
		{
			int port = FreePort();
			using (var wp = new WinsockPort())
			{
				int asked = 0;
				// Refuses the first client asked about and accepts every later one.
				wp.ClientAccept += (s, e) => e.Accept = ++asked > 1;
				var received = Collect(wp);
				// Listening and disconnecting 100 times on one port checks that Disconnect frees
				// the listening socket so the next Listen can bind it again.
				for (int i = 0; i < 100; i++)
				{
					Assert.True(wp.Listen(new IPEndPoint(IPAddress.Loopback, port)));
					wp.Disconnect();
					Assert.False(wp.Listening);
				}
				Assert.True(wp.Listen(new IPEndPoint(IPAddress.Loopback, port)));
				using (var first = new TcpClient("127.0.0.1", port))
				{
					first.GetStream().ReadTimeout = 5000;
					// Read returning 0 shows the refused client's connection was closed.
					Assert.Equal(0, first.GetStream().Read(new byte[1], 0, 1));
				}
				// Refusing a client keeps the port listening for the next one.
				Assert.True(wp.Listening);
				using (var second = new TcpClient("127.0.0.1", port))
				{
					Assert.True(WaitUntil(() => wp.Connected));
					// RemoteAddress takes the accepted client's endpoint.
					Assert.Equal(((IPEndPoint)second.Client.LocalEndPoint).Port, wp.RemoteAddress.Port);
					Write(second.GetStream(), Encoding.ASCII.GetBytes("hi"));
					Assert.True(WaitUntil(() => received.ToString() == "hi"));
				}
			}
		}

		[Fact]
		public void TelnetStripsIacSequences()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using (var wp = new WinsockPort())
			{
				wp.Telnet = true;
				var received = Collect(wp);
				wp.Connect(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port));
				using (var peer = listener.AcceptTcpClient())
				{
					// IAC DO ECHO, "a", IAC IAC (a literal 255), "b", IAC WILL SGA, "c",
					// IAC SB TERMINAL-TYPE SEND IAC SE, "d"
					Write(peer.GetStream(), 255, 253, 1, (byte)'a', 255, 255, (byte)'b', 255, 251, 3, (byte)'c',
						255, 250, 24, 1, 255, 240, (byte)'d');
					// Only data bytes survive: options and the subnegotiation are dropped, and IAC
					// IAC yields a single 255; the received text is the failure message.
					Assert.True(WaitUntil(() => received.ToString() == "a\u00ffbcd"), received.ToString());
				}
			}
			listener.Stop();
		}

		[Fact]
		public void ReceiveThreadDisconnectsWhenPeerCloses()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int closed = 0;
			using (var wp = new WinsockPort())
			{
				// With the receive thread, the port notices the peer closing without any call from
				// the test.
				wp.UseReceiveThread = true;
				var received = Collect(wp);
				wp.PortOpenClose += (s, e) => { if (!e.Open) closed++; };
				wp.Connect(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port));
				using (var peer = listener.AcceptTcpClient())
				{
					Write(peer.GetStream(), Encoding.ASCII.GetBytes("bye"));
					Assert.True(WaitUntil(() => received.ToString() == "bye"));
				}
				// Disposing peer closes its socket; the port sees the end of the stream and
				// disconnects itself, raising PortOpenClose once with Open false.
				Assert.True(WaitUntil(() => !wp.Connected));
				Assert.Equal(1, closed);
			}
			listener.Stop();
		}

		[Fact]
		public void NegativeInterCharDelaySendsWholeBlocks()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using (var wp = new WinsockPort())
			{
				Exception error = null;
				wp.PortException += (s, e) => error = e.Exception;
				// Any send failure would surface through PortException, which must stay silent.
				wp.InterCharDelay = -1;
				wp.Connect(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port));
				using (var peer = listener.AcceptTcpClient())
				{
					wp.Put("ping");
					Assert.Equal("ping", ReadAll(peer.GetStream(), 4));
					Assert.Null(error);
				}
			}
			listener.Stop();
		}

		[Fact]
		public void ServerServesClientsThroughTemplatePorts()
		{
			int port = FreePort();
			string logFile = Path.GetTempFileName();
			var template = new WinsockPort();
			// The server gives ports built from this template to its clients, so the "quit" packet
			// matching QUIT applies to each client's port.
			template.DataPacket.Packets.Add("quit", "QUIT", true);
			int accepted = 0, disconnected = 0, limitReached = 0, matched = 0;
			using (var server = new WinsockServer())
			{
				server.LocalAddress.Address = "127.0.0.1";
				server.LocalAddress.Port = port;
				server.TemplatePort = template;
				// A limit of 2 is reached by the two clients below, raising ConnectionLimitReached
				// once.
				server.ConnectionLimit = 2;
				server.Log.FileName = logFile;
				server.Log.Enabled = true;
				// Each accepted port gets its own match handler, so the count shows the template's
				// packet reached the per-client port.
				server.ClientAccepted += (s, e) => { Interlocked.Increment(ref accepted); e.WinsockPort.DataPacketMatch += (o, m) => Interlocked.Increment(ref matched); };
				server.ClientDisconnected += (s, e) => Interlocked.Increment(ref disconnected);
				server.ConnectionLimitReached += (s, e) => Interlocked.Increment(ref limitReached);
				Assert.True(server.Listen());
				using (var a = new TcpClient("127.0.0.1", port))
				using (var b = new TcpClient("127.0.0.1", port))
				{
					Assert.True(WaitUntil(() => accepted == 2 && limitReached == 1));
					// Ports(1) is the second accepted client, b.
					server.Ports(1).Put("to b");
					Assert.Equal("to b", ReadAll(b.GetStream(), 4));
					Write(a.GetStream(), Encoding.ASCII.GetBytes("QUIT"));
					Assert.True(WaitUntil(() => matched == 1));
					server.DisconnectAll();
					// DisconnectAll drops both clients, raising ClientDisconnected once per
					// client.
					Assert.True(WaitUntil(() => disconnected == 2));
				}
				Thread.Sleep(300);	// the idle timer flushes the log before StopListening writes it
				server.StopListening();
				server.Log.WriteLog();
			}
			using (File.Open(logFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }	// the log let go of its file
			string log = File.ReadAllText(logFile);
			// The log holds START and END markers.
			Assert.Contains("START", log);
			Assert.Contains("END", log);
			File.Delete(logFile);
		}

		[Fact]
		public void ServerAcceptsUpToALimitRaisedWhileListening()
		{
			int port = FreePort();
			int accepted = 0;
			using (var server = new WinsockServer())
			{
				server.LocalAddress.Address = "127.0.0.1";
				server.LocalAddress.Port = port;
				server.ConnectionLimit = 1;
				server.ClientAccepted += (s, e) => Interlocked.Increment(ref accepted);
				Assert.True(server.Listen());
				// The raised limit must take effect on the running listener, letting three clients
				// in.
				server.ConnectionLimit = 3;
				using (var a = new TcpClient("127.0.0.1", port))
				using (var b = new TcpClient("127.0.0.1", port))
				using (var c = new TcpClient("127.0.0.1", port))
				{
					Assert.True(WaitUntil(() => accepted == 3));
					server.DisconnectAll();
				}
				server.StopListening();
			}
		}
	}
}
