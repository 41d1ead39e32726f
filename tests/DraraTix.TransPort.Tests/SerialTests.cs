/*
 * Drives ComPort against a SerialPeer pty: opening and closing, data in both directions, modem
 * lines and flow control as seen by stty, capture streams, pattern-matching packets and WaitFor,
 * timers and the hex debug log. Events are raised on another thread, so checks on what their
 * handlers fill in poll with WaitUntil instead of asserting at once. The nested using blocks
 * dispose the port before the peer.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DraraTix.TransPort;
using Xunit;

namespace DraraTix.TransPort.Tests
{
	public class SerialTests
	{
		static bool WaitUntil(Func<bool> condition) { return WinsockTests.WaitUntil(condition); }

		/// <summary>
		/// Returns a buffer that gathers every DataAvail payload as ASCII; the lock guards appends
		/// made on the event thread.
		/// </summary>
		static StringBuilder Collect(ComPort port)
		{
			var received = new StringBuilder();
			port.DataAvail += (s, e) => { lock (received) received.Append(Encoding.ASCII.GetString(e.Data(), 0, e.Size)); };
			return received;
		}

		[Fact]
		public void SessionOpensSendsReceivesAndCloses()
		{
			using (var peer = new SerialPeer())
			using (var port = new ComPort())
			{
				Assert.True(port.PortInstalled(peer.ComNumber));
				// A number 100 above the peer's is expected to report not installed, and opening
				// it must throw.
				Assert.False(port.PortInstalled(peer.ComNumber + 100));
				port.ComNumber = peer.ComNumber + 100;
				Assert.ThrowsAny<ComPortException>(() => port.Open = true);

				var events = new StringBuilder();
				// Attached after the failed open, so only the open and close that follow are
				// recorded.
				port.PortOpenClose += (s, e) => events.Append(e.Open ? "open," : "close,");
				var received = Collect(port);
				port.ComNumber = peer.ComNumber;
				// Baud set while closed is used at open; changing it to 19200 afterwards must
				// reach the open pty at once, as stty shows.
				port.LineSettings.Baud = 9600;
				port.Open = true;
				// While this port holds the number, it reports as not available.
				Assert.False(port.PortAvailable(peer.ComNumber));
				port.LineSettings.Baud = 19200;
				Assert.Contains("speed 19200", peer.Stty());

				port.Put("hello");
				port.Put((byte)'!');
				// The string and the single byte go out in order, so the peer reads six bytes.
				Assert.Equal("hello!", peer.Read(6));
				peer.Write("world");
				Assert.True(WaitUntil(() => received.ToString() == "world"));
				port.Open = false;
				Assert.Equal("open,close,", events.ToString());
				Assert.True(port.PortAvailable(peer.ComNumber));
			}
		}

		[Fact]
		public void ModemLinesFlowControlAndOutputEvents()
		{
			using (var peer = new SerialPeer())
			using (var port = new ComPort())
			{
				port.ComNumber = peer.ComNumber;
				port.Open = true;
				ModemStatus last = new ModemStatus();
				int changes = 0, sending = 0, empty = 0;
				port.ModemStatusChange += (s, e) => { last = e.CurrentModemStatus; changes++; };
				port.DataSending += (s, e) => sending++;
				port.OutputBufferEmpty += (s, e) => empty++;

				// The asserts expect DSR and DCD to follow DTR, and CTS to follow RTS, on this
				// pty.
				port.Dtr = false;
				Assert.False(port.Dsr);
				Assert.False(port.Dcd);
				port.Dtr = true;
				Assert.True(port.Dsr && port.Dcd);
				port.Rts = false;
				Assert.False(port.Cts);
				// the events come from the dispatcher thread, so the last one may still be on its way
				Assert.True(WaitUntil(() => changes >= 3 && !last.Cts));
				port.Rts = true;
				Assert.True(port.Cts);

				// CTS handshaking and XON/XOFF both ways must show in stty as crtscts, ixon and
				// ixoff; the leading space keeps " crtscts" from matching "-crtscts".
				port.HardwareFlowControl.RequireCts = true;
				port.SoftwareFlowControl = SoftwareFlowControlOptions.Both;
				string stty = peer.Stty();
				Assert.Contains(" crtscts", stty);
				Assert.Contains(" ixon", stty);
				Assert.Contains(" ixoff", stty);

				port.Put("data");
				Assert.Equal("data", peer.Read(4));
				// DataSending and OutputBufferEmpty are raised after the write on the event
				// thread, so they are polled.
				Assert.True(WaitUntil(() => sending > 0 && empty > 0));
			}
		}

		[Fact]
		public void LinesSetByHandAndRS485ModeReachTheDriver()
		{
			using (var peer = new SerialPeer())
			using (var port = new ComPort())
			{
				port.ComNumber = peer.ComNumber;
				port.Open = true;
				// The asserts expect RS485 mode to drop RTS, which CTS follows here, and leaving
				// the mode to raise it again.
				port.RS485Mode = true;
				Assert.False(port.Cts);
				port.RS485Mode = false;
				Assert.True(port.Cts);

				// With RTS handshaking on, stty shows crtscts; setting Rts by hand must turn it
				// off, so the next checks expect -crtscts and CTS low.
				port.HardwareFlowControl.UseRts = true;
				Assert.Contains(" crtscts", peer.Stty());
				port.Rts = false;
				Assert.Contains("-crtscts", peer.Stty());
				Assert.False(port.Cts);
			}
		}

		[Fact]
		public void FailedOpenReleasesThePort()
		{
			using (var peer = new SerialPeer())
			using (var port = new ComPort())
			{
				port.ComNumber = peer.ComNumber;
				// A negative input buffer size makes Open throw; the port must then read as
				// closed, the number as free, and a valid size must let the same instance open.
				port.InputBufferSize = -1;
				Assert.ThrowsAny<ComPortException>(() => port.Open = true);
				Assert.False(port.Open);
				Assert.True(port.PortAvailable(peer.ComNumber));
				port.InputBufferSize = 4096;
				port.Open = true;
				Assert.True(port.Open);
				port.Put("up");
				Assert.Equal("up", peer.Read(2));
			}
		}

		/// <summary>
		/// Returns an open port for tests that need no settings before Open; the caller disposes
		/// it.
		/// </summary>
		static ComPort OpenPort(SerialPeer peer)
		{
			var port = new ComPort();
			port.ComNumber = peer.ComNumber;
			port.Open = true;
			return port;
		}

		[Fact]
		public void CaptureWritesReceivedDataUntilReleased()
		{
			using (var peer = new SerialPeer())
			using (var port = OpenPort(peer))
			{
				var streams = new[] { new MemoryStream(), new MemoryStream(), new MemoryStream() };
				// Capture returns one handle per stream; all three streams get received data until
				// their handle is released.
				int[] handles = streams.Select(port.Capture).ToArray();
				peer.Write("kept");
				Assert.True(WaitUntil(() => streams[2].Length == 4));
				// After handles 0 and 1 are released only stream 2 gets "more", so stream 1 ends
				// with the 4 bytes of "kept" and stream 2 with 8.
				port.ReleaseCapture(handles[0]);
				port.ReleaseCapture(handles[1]);
				peer.Write("more");
				Assert.True(WaitUntil(() => streams[2].Length == 8));
				port.ReleaseCapture(handles[2]);
				Assert.Equal("kept", Encoding.ASCII.GetString(streams[1].ToArray()));
			}
		}

		[Fact]
		public void DataPacketsMatchAndWaitForReturnsTheMatchOrTimesOut()
		{
			using (var peer = new SerialPeer())
			using (var port = OpenPort(peer))
			{
				string matched = null;
				port.DataPacketMatch += (s, e) => matched = e.Match.Value;
				// Add takes a regex and an enabled flag; "RING[0-9]" picks RING7 out of the
				// surrounding bytes.
				port.DataPacket.Packets.Add("RING[0-9]", true);
				peer.Write("xxRING7yy");
				Assert.True(WaitUntil(() => matched == "RING7"));

				// Plays a modem on another thread: on reading "AT\r" it answers OK, so SendAndWait
				// returns 1, the index of "OK" in its patterns.
				var modem = new Thread(() => { if (peer.Read(3) == "AT\r") peer.Write("\r\nOK\r\n"); });
				modem.Start();
				Assert.Equal(1, port.SendAndWait(5000, "AT\r", "ERROR", "OK"));
				modem.Join();
				// With no match within 300 ms, WaitFor returns -1.
				Assert.Equal(-1, port.WaitFor(300, "NEVER"));
				// Sends "CONNECT 9600" 200 ms later while WaitFor is already waiting, so it
				// returns pattern index 0 and WaitForLastMatch holds the matched text.
				new Timer(_ => peer.Write("CONNECT 9600"), null, 200, Timeout.Infinite);
				Assert.Equal(0, port.WaitFor(5000, "CONNECT [0-9]+"));
				Assert.Equal("CONNECT 9600", port.WaitForLastMatch.Value);

				// a packet enabled before it is added matches; a pattern that can match nothing moves on
				port.DataPacket.Packets.Add(new DataMatchPacket.Packet { Expression = "BUSY", Enabled = true });
				peer.Write("BUSY");
				Assert.True(WaitUntil(() => matched == "BUSY"));
				// "[0-9]*" can match an empty string at each position; the handler removes the
				// packet after 100 firings, and fewer than 100 shows the matcher moves past empty
				// matches instead of repeating them.
				int fired = 0, digits = port.DataPacket.Packets.Add("[0-9]*", true);
				string number = null;
				port.DataPacketMatch += (s, e) => { if (e.Handle == digits && e.Match.Length > 0) number = e.Match.Value; if (e.Handle == digits && ++fired == 100) port.DataPacket.Packets.Remove(digits); };
				peer.Write("ab12");
				Assert.True(WaitUntil(() => number == "12"));
				Assert.True(fired < 100);
				port.DataPacket.Packets.Remove(digits);

				// WaitFor called inside a DataAvail handler runs on the dispatcher thread; the
				// test expects it to return -3 at once and to raise PortException with
				// ErrorCodes.WaitForInDispatcher.
				int inDispatcher = 0;
				Exception refused = null;
				port.PortException += (s, e) => refused = e.Exception;
				port.DataAvail += (s, e) => inDispatcher = port.WaitFor("NEVER");
				peer.Write("x");
				Assert.True(WaitUntil(() => inDispatcher == -3));
				Assert.Equal(ErrorCodes.WaitForInDispatcher, ((TransPortException)refused).ErrorCode);
			}
		}

		[Fact]
		public void TimersExpireAndAutoReenabledOnesRepeat()
		{
			using (var peer = new SerialPeer())
			using (var port = OpenPort(peer))
			{
				int once = 0, repeating = 0;
				// The 100 ms timer added without flags fires once; the one added with two true
				// arguments keeps firing, so three repeats arrive while the one-shot count stays
				// 1.
				int onceHandle = port.Timers.Add(TimeSpan.FromMilliseconds(100));
				int repeatHandle = port.Timers.Add(TimeSpan.FromMilliseconds(100), true, true);
				port.TimerExpired += (s, e) => { if (e.Handle == onceHandle) once++; else if (e.Handle == repeatHandle) repeating++; };
				Assert.True(WaitUntil(() => repeating >= 3));
				Assert.Equal(1, once);
			}
		}

		[Fact]
		public void DebugLogWritesThePortsActivityInHex()
		{
			// The file is made outside the using blocks so it is deleted only after the port is
			// disposed.
			string file = Path.GetTempFileName();
			using (var peer = new SerialPeer())
			using (var port = new ComPort())
			{
				port.ComNumber = peer.ComNumber;
				port.Log.FileName = file;
				port.Log.AppendToLog = false;
				port.Log.LogHex = true;
				port.Log.Enabled = true;
				port.Open = true;
				// Byte 1 is not printable, so with LogHex on the log shows it as [01] between A
				// and B; the received byte 2 likewise appears as [02].
				port.Put(new byte[] { (byte)'A', 1, (byte)'B' });
				peer.Read(3);
				peer.Write("\u0002Z");
				// The port may hold the log open while the test reads it, so an IOException counts
				// as not yet written.
				Assert.True(WaitUntil(() => { try { return File.ReadAllText(file).Contains("[02]Z"); } catch (IOException) { return false; } }));
				string log = File.ReadAllText(file);
				Assert.Contains("WriteCom", log);
				Assert.Contains("A[01]B", log);
			}
			File.Delete(file);
		}
	}
}
