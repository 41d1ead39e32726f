/*
 * Exercises XModem, YModem and ZModem through Protocol, sending to and receiving from the lrzsz
 * tools that socat runs behind a loopback TCP port, or between two Protocol instances joined by an
 * in-process relay or by a socat pty pair opened as COM ports. Each test gets its own temporary
 * directory with in and out subdirectories: files sent to lrzsz start in "in" and land in "out",
 * and received files go the other way. Ports, protocols and sockets are kept in _Open and
 * disposed, the peer process killed and the directory deleted, when xUnit disposes the class after
 * each test. ReadDataFilter handlers corrupt chosen incoming bytes to drive the retry paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DraraTix.TransPort;
using Xunit;

namespace DraraTix.TransPort.Tests
{
	/// <summary>
	/// X/Y/ZModem transfers through a WinsockPort against Debian's lrzsz, run by socat on 127.0.0.1.
	/// </summary>
	public class TransferTests : IDisposable
	{
		/// <summary>
		/// A new GUID-named directory for each instance, and xUnit makes one instance per test.
		/// </summary>
		readonly string _Dir = Path.Combine(Path.GetTempPath(), "xfer" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Disposed in the order they were added.
		/// </summary>
		readonly List<IDisposable> _Open = new List<IDisposable>();
		/// <summary>
		/// Holds only the latest socat process; tests that connect twice replace it, after Run has
		/// waited for the earlier one to exit.
		/// </summary>
		Process _Peer;

		public TransferTests()
		{
			Directory.CreateDirectory(Path.Combine(_Dir, "in"));
			Directory.CreateDirectory(Path.Combine(_Dir, "out"));
		}

		public void Dispose()
		{
			foreach (var d in _Open) d.Dispose();
			if (_Peer != null && !_Peer.HasExited) _Peer.Kill();
			Directory.Delete(_Dir, true);
		}

		string In(string name) { return Path.Combine(_Dir, "in", name); }
		string Out(string name) { return Path.Combine(_Dir, "out", name); }

		/// <summary>
		/// Fills the file from a Random with a fixed seed so its content repeats on each run, and
		/// sets a fixed UTC write time that the YModem and ZModem tests expect the receiver to
		/// copy.
		/// </summary>
		byte[] MakeFile(string path, int length, int seed)
		{
			var data = new byte[length];
			new Random(seed).NextBytes(data);
			File.WriteAllBytes(path, data);
			File.SetLastWriteTimeUtc(path, new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc));
			return data;
		}

		/// <summary>
		/// Starts the lrzsz command (in the "out" directory) behind socat and returns a Protocol
		/// whose WinsockPort is connected to it.
		/// </summary>
		Protocol Connect(string command, Protocol.ProtocolType type)
		{
			// Binding to port 0 lets the OS choose a free port, which is released for socat to
			// listen on.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			// socat accepts one connection and runs the command in the out directory, 0.3 s after
			// the connection, with stderr dropped so only the tool's protocol output reaches the
			// socket.
			_Peer = Process.Start(new ProcessStartInfo("socat", "TCP-LISTEN:" + port + ",bind=127.0.0.1,reuseaddr \"SYSTEM:cd " + Out("") + " && sleep 0.3 && exec " + command + " 2>/dev/null\"") { UseShellExecute = false });
			var wp = new WinsockPort();
			_Open.Add(wp);
			wp.RemoteAddress.Address = "127.0.0.1";
			wp.RemoteAddress.Port = port;
			// socat may not be listening yet, so Connect is retried every 50 ms, up to 100 times,
			// about 5 s.
			for (int i = 0; i < 100 && !wp.Connected; i++) { Thread.Sleep(50); wp.Connect(); }
			Assert.True(wp.Connected);
			var p = new Protocol { Port = wp, TransferProtocol = type, ReplyTimeout = 3, HandshakeTimeout = 5 };
			_Open.Add(p);
			return p;
		}

		/// <summary>
		/// Runs the transfer and returns the one Completed result; the peer must exit at once.
		/// </summary>
		ProtocolError Run(Protocol p, bool send, Action<ProgressEventArgs> progress = null)
		{
			var results = new List<ProtocolError>();
			var done = new ManualResetEvent(false);
			// Every Completed call is kept so Assert.Single can catch a second one, and the 200 ms
			// sleep gives such a duplicate time to arrive.
			p.Completed += (s, e) => { lock (results) results.Add(e.Error); done.Set(); };
			if (progress != null) p.Progress += (s, e) => progress(e);
			Assert.True(send ? p.Transmit() : p.Receive());
			Assert.True(done.WaitOne(30000), "no Completed");
			Assert.True(_Peer.WaitForExit(5000), "peer still running");
			Thread.Sleep(200);
			Assert.Single(results);
			return results[0];
		}

		/// <summary>
		/// Two WinsockPorts, each with a Protocol, joined through 127.0.0.1 by a relay that keeps
		/// both far ends open until the ports are disposed.
		/// </summary>
		Protocol[] Pair(Protocol.ProtocolType type)
		{
			// Each port connects and is then accepted before the next connects, so far[0] is the
			// far end of ports[0] and far[1] of ports[1].
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var ports = new[] { new WinsockPort(), new WinsockPort() };
			var far = new TcpClient[2];
			_Open.AddRange(ports);
			for (int n = 0; n < 2; n++)
			{
				ports[n].RemoteAddress.Address = "127.0.0.1";
				ports[n].RemoteAddress.Port = ((IPEndPoint)l.LocalEndpoint).Port;
				ports[n].Connect();
				Assert.True(ports[n].Connected);
				far[n] = l.AcceptTcpClient();
				_Open.Add(far[n]);
			}
			l.Stop();
			for (int n = 0; n < 2; n++)
			{
				// Two background threads each copy one accepted socket into the other, so what one
				// port writes the other reads; the exception when the sockets are disposed is
				// swallowed.
				Stream from = far[n].GetStream(), to = far[1 - n].GetStream();
				new Thread(() => { try { from.CopyTo(to); } catch (Exception) { } }) { IsBackground = true }.Start();
			}
			var ps = ports.Select(wp => new Protocol { Port = wp, TransferProtocol = type, ReplyTimeout = 3, HandshakeTimeout = 5 }).ToArray();
			_Open.AddRange(ps);
			return ps;
		}

		/// <summary>
		/// Starts the sender, then the receiver, and returns their Completed results in that order.
		/// </summary>
		ProtocolError[] RunPair(Protocol sender, Protocol receiver)
		{
			// Index 0 collects the sender's results and index 1 the receiver's, both under the
			// same lock.
			var results = new List<ProtocolError>[] { new List<ProtocolError>(), new List<ProtocolError>() };
			sender.Completed += (s, e) => { lock (results) results[0].Add(e.Error); };
			receiver.Completed += (s, e) => { lock (results) results[1].Add(e.Error); };
			Assert.True(sender.Transmit() && receiver.Receive());
			Assert.True(WinsockTests.WaitUntil(() => { lock (results) return results[0].Count > 0 && results[1].Count > 0; }, 30000), "no Completed");
			Thread.Sleep(200);
			// Assert.Single returns the sole element, so this yields one result per side or fails.
			lock (results) return new[] { Assert.Single(results[0]), Assert.Single(results[1]) };
		}

		/// <summary>
		/// The received file may be longer than the data because the last block is padded: 3000
		/// bytes in 128-byte blocks arrive as 24 blocks of 3072 bytes, and the 72 extra bytes must
		/// all be 0x1A.
		/// </summary>
		static void AssertPadded(byte[] expected, string path)
		{
			byte[] got = File.ReadAllBytes(path);
			Assert.Equal(expected, got.Take(expected.Length));
			Assert.All(got.Skip(expected.Length), b => Assert.Equal(0x1A, b));
		}

		/// <summary>
		/// Sends x.bin to rx and then reads it back from sx, for each mode, with and without rx's
		/// -c option.
		/// </summary>
		[Theory]
		[InlineData(XModemMode.XModem, "")]
		[InlineData(XModemMode.XModemCrc, "-c")]
		[InlineData(XModemMode.XModem1K, "-c")]
		[InlineData(XModemMode.XModemCrc, "")] // the sender follows the receiver's handshake
		[InlineData(XModemMode.XModem, "-c")]
		public void XModemSendsAndReceives(XModemMode mode, string crc)
		{
			byte[] data = MakeFile(In("x.bin"), 3000, 1);
			var p = Connect("rx " + crc + " x.bin", Protocol.ProtocolType.XModem);
			p.XModem.Mode = mode;
			p.Filename = In("x.bin");
			Assert.Equal(ProtocolError.None, Run(p, true));
			AssertPadded(data, Out("x.bin"));

			// sx sends 1K blocks only with -k, so that option is passed for XModem1K.
			p = Connect(mode == XModemMode.XModem1K ? "sx -k ../in/x.bin" : "sx ../in/x.bin", Protocol.ProtocolType.XModem);
			p.XModem.Mode = mode;
			p.Filename = Out("back.bin");
			Assert.Equal(ProtocolError.None, Run(p, false));
			AssertPadded(data, Out("back.bin"));
		}

		[Fact]
		public void XModemFallsBackTo128ByteBlocksWithoutRepeatingData()
		{
			byte[] data = MakeFile(In("x.bin"), 3000, 17);
			Protocol[] ps = Pair(Protocol.ProtocolType.XModem);
			ps[0].XModem.Mode = ps[1].XModem.Mode = XModemMode.XModem1K;
			ps[0].Filename = In("x.bin");
			ps[1].Filename = Out("x.bin");
			int total = 0;
			((WinsockPort)ps[1].Port).ReadDataFilter += (s, e) =>
			{
				// damage the first six sendings of the 1029-byte block 1: the sixth NAK drops the
				// sender to 128-byte blocks
				byte[] d = (byte[])e.UnfilteredData.Clone();
				// total is the stream offset of d[0], so a byte is flipped where its offset is 500
				// past a multiple of 1029 and below 6 × 1029 = 6174: offsets 500, 1529, 2558,
				// 3587, 4616 and 5645.
				for (int i = 0; i < d.Length; i++)
					if ((total + i) % 1029 == 500 && (total + i) < 6 * 1029)
						d[i] ^= 0x55;
				total += d.Length;
				e.FilteredData = d;
			};
			// Both sides must finish without error and the file must match apart from padding, so
			// no block was written twice after the size change.
			Assert.Equal(new[] { ProtocolError.None, ProtocolError.None }, RunPair(ps[0], ps[1]));
			AssertPadded(data, Out("x.bin"));
		}

		[Fact]
		public void XModemFailsWhenFileCannotBeOpened()
		{
			// The peer only sleeps; sending a file that does not exist ends Cancelled.
			var p = Connect("sleep 1", Protocol.ProtocolType.XModem);
			p.Filename = In("missing.bin");
			Assert.Equal(ProtocolError.Cancelled, Run(p, true));

			p = Connect("sleep 1", Protocol.ProtocolType.XModem);
			// Out("") is the out directory itself, which cannot be opened as the file to receive
			// into.
			p.Filename = Out("");
			Assert.Equal(ProtocolError.Cancelled, Run(p, false));
		}

		[Fact]
		public void XModemSkippedDownloadEndsCancelled()
		{
			var p = Connect("sleep 5", Protocol.ProtocolType.XModem);
			p.Filename = In("x.bin");
			// Skipping in AllowFileDownload ends the receive Cancelled and must leave no file at
			// the target path.
			p.AllowFileDownload += (s, e) => e.Skip = true;
			Assert.Equal(ProtocolError.Cancelled, Run(p, false));
			Assert.False(File.Exists(In("x.bin")));
		}

		[Fact]
		public void YModemSendsBatchByWildcard()
		{
			byte[] a = MakeFile(In("a.txt"), 2000, 2), b = MakeFile(In("b.txt"), 100, 3);
			var p = Connect("rb", Protocol.ProtocolType.YModem);
			// The wildcard sends every matching file in one batch; both must arrive in out with
			// the same content and, for a.txt, the same write time.
			p.Filename = In("*.txt");
			Assert.Equal(ProtocolError.None, Run(p, true));
			Assert.Equal(a, File.ReadAllBytes(Out("a.txt")));
			Assert.Equal(b, File.ReadAllBytes(Out("b.txt")));
			Assert.Equal(File.GetLastWriteTimeUtc(In("a.txt")), File.GetLastWriteTimeUtc(Out("a.txt")));
		}

		[Theory]
		[InlineData(YModemMode.YModem)]
		[InlineData(YModemMode.YModemG)]
		public void YModemReceivesBatch(YModemMode mode)
		{
			// sb sends both files from out and ReceiveDirectory places them in "in"; the 10-byte
			// file must come back at exactly 10 bytes.
			byte[] a = MakeFile(Out("a.txt"), 5000, 4), b = MakeFile(Out("b.txt"), 10, 5);
			var p = Connect("sb a.txt b.txt", Protocol.ProtocolType.YModem);
			p.YModem.Mode = mode;
			p.YModem.ReceiveDirectory = Path.Combine(_Dir, "in");
			Assert.Equal(ProtocolError.None, Run(p, false));
			Assert.Equal(a, File.ReadAllBytes(In("a.txt")));
			Assert.Equal(b, File.ReadAllBytes(In("b.txt")));
			Assert.Equal(File.GetLastWriteTimeUtc(Out("a.txt")), File.GetLastWriteTimeUtc(In("a.txt")));
		}

		[Fact]
		public void YModemReceivesBlockZeroAgainAfterBadCrc()
		{
			byte[] a = MakeFile(Out("a.txt"), 5000, 16);
			var p = Connect("sb a.txt", Protocol.ProtocolType.YModem);
			p.YModem.ReceiveDirectory = Path.Combine(_Dir, "in");
			int total = 0;
			((WinsockPort)p.Port).ReadDataFilter += (s, e) =>
			{
				// damage one byte of the 128-byte file name block: sb sends it again on the NAK
				byte[] d = e.UnfilteredData;
				// Only the chunk holding stream offset 10 is changed, and on a copy: with total 0
				// and a 64-byte chunk, d[10] is flipped; later chunks start past offset 10 and
				// pass untouched.
				if (total <= 10 && total + d.Length > 10) { d = (byte[])d.Clone(); d[10 - total] ^= 0x55; e.FilteredData = d; }
				total += d.Length;
			};
			Assert.Equal(ProtocolError.None, Run(p, false));
			Assert.Equal(a, File.ReadAllBytes(In("a.txt")));
		}

		[Fact]
		public void YModemSendsNakedBlockZeroAgainForTheSameFile()
		{
			byte[] a = MakeFile(In("a.dat"), 3000, 18), b = MakeFile(In("b.dat"), 100, 19);
			Protocol[] ps = Pair(Protocol.ProtocolType.YModem);
			ps[0].Filename = In("*.dat");
			ps[1].YModem.ReceiveDirectory = Path.Combine(_Dir, "out");
			byte[] name = System.Text.Encoding.ASCII.GetBytes("b.dat\0");
			int matched = 0;
			((WinsockPort)ps[1].Port).ReadDataFilter += (s, e) =>
			{
				// damage the end of the second file's name in its block zero, once: it is NAKed
				byte[] d = (byte[])e.UnfilteredData.Clone();
				// matched counts how much of "b.dat" and its terminating zero has been seen in a
				// row, across chunks; a mismatch restarts at 1 on a 'b', else 0, and once all six
				// match the zero byte is flipped and the loop does not run again.
				for (int i = 0; i < d.Length && matched < name.Length; i++)
				{
					matched = d[i] == name[matched] ? matched + 1 : d[i] == name[0] ? 1 : 0;
					if (matched == name.Length)
						d[i] ^= 0x55;
				}
				e.FilteredData = d;
			};
			// Passes only if the sender repeats block zero for b.dat after the NAK and b.dat still
			// arrives whole.
			Assert.Equal(new[] { ProtocolError.None, ProtocolError.None }, RunPair(ps[0], ps[1]));
			Assert.Equal(a, File.ReadAllBytes(Out("a.dat")));
			Assert.Equal(b, File.ReadAllBytes(Out("b.dat")));
		}

		[Fact]
		public void YModemGSendsBatchToItselfOverComPorts()
		{
			byte[] a = MakeFile(In("a.dat"), 3000, 13), b = MakeFile(In("b.dat"), 100, 14);
			string pty = Path.Combine(_Dir, "com4");
			// socat joins two ptys back to back, linked as com41 and com42 in the test directory;
			// both links must exist before they are opened.
			_Peer = Process.Start(new ProcessStartInfo("socat", "pty,link=" + pty + "1,raw,echo=0 pty,link=" + pty + "2,raw,echo=0") { UseShellExecute = false });
			Assert.True(WinsockTests.WaitUntil(() => File.Exists(pty + "1") && File.Exists(pty + "2")));
			var results = new List<ProtocolError>();
			var ps = new List<Protocol>();
			for (int n = 1; n <= 2; n++)
			{
				// Maps COM41 and COM42 to the two pty links.
				Environment.SetEnvironmentVariable("TRANSPORT_COM4" + n, pty + n);
				var port = new ComPort { ComNumber = 40 + n };
				_Open.Add(port);
				port.Open = true;
				var p = new Protocol { Port = port, TransferProtocol = Protocol.ProtocolType.YModem, HandshakeTimeout = 2 };
				p.YModem.Mode = YModemMode.YModemG;
				p.Completed += (s, e) => { lock (results) results.Add(e.Error); };
				_Open.Add(p);
				ps.Add(p);
			}
			ps[0].YModem.ReceiveDirectory = Path.Combine(_Dir, "out");
			ps[1].Filename = In("*.dat");
			// ps[1] sends the *.dat batch and ps[0] receives it into out.
			Assert.True(ps[1].Transmit() && ps[0].Receive());
			Assert.True(WinsockTests.WaitUntil(() => results.Count == 2, 30000), "no Completed");
			Assert.Equal(new[] { ProtocolError.None, ProtocolError.None }, results.ToArray());
			Assert.Equal(a, File.ReadAllBytes(Out("a.dat")));
			Assert.Equal(b, File.ReadAllBytes(Out("b.dat")));
		}

		[Fact]
		public void ZModemSendsFiles()
		{
			byte[] a = MakeFile(In("a.bin"), 70000, 6), b = MakeFile(In("b.bin"), 1, 7);
			var p = Connect("rz", Protocol.ProtocolType.ZModem);
			p.Filename = In("*.bin");
			var sent = new List<int>();
			// Records BytesTransferred while sending data; there must be more than 10 samples and
			// all but the last must be in ascending order.
			Assert.Equal(ProtocolError.None, Run(p, true, e => { if (e.CurrentState == TransferState.SendingData) sent.Add(e.BytesTransferred); }));
			Assert.Equal(a, File.ReadAllBytes(Out("a.bin")));
			Assert.Equal(b, File.ReadAllBytes(Out("b.bin")));
			// A transfer to rz is expected to use 32-bit CRCs.
			Assert.True(p.ZModem.UsingCRC32);
			Assert.Equal(File.GetLastWriteTimeUtc(In("a.bin")), File.GetLastWriteTimeUtc(Out("a.bin")));
			Assert.True(sent.Count > 10 && sent.Take(sent.Count - 1).SequenceEqual(sent.Take(sent.Count - 1).OrderBy(n => n)));
		}

		[Theory]
		[InlineData("", true)]
		[InlineData("-o", false)]
		public void ZModemReceivesFiles(string options, bool crc32)
		{
			byte[] a = MakeFile(Out("a.bin"), 50000, 8), b = MakeFile(Out("b.bin"), 0, 9);
			// With -o sz uses 16-bit CRCs, so UsingCRC32 is expected false in that case and true
			// with no options.
			var p = Connect("sz " + options + " a.bin b.bin", Protocol.ProtocolType.ZModem);
			p.ZModem.ReceiveDirectory = Path.Combine(_Dir, "in");
			var names = new List<string>();
			p.FileDownloaded += (s, e) => names.Add(Path.GetFileName(e.ReceiveFilename));
			Assert.Equal(ProtocolError.None, Run(p, false));
			Assert.Equal(new[] { "a.bin", "b.bin" }, names);
			Assert.Equal(a, File.ReadAllBytes(In("a.bin")));
			// The zero-length b.bin must still be created, empty.
			Assert.Empty(File.ReadAllBytes(In("b.bin")));
			Assert.Equal(crc32, p.ZModem.UsingCRC32);
			Assert.Equal(File.GetLastWriteTimeUtc(Out("a.bin")), File.GetLastWriteTimeUtc(In("a.bin")));
		}

		[Fact]
		public void ZModemResumesPartialFileAndRecoversFromBadData()
		{
			byte[] a = MakeFile(Out("a.bin"), 60000, 10);
			File.WriteAllBytes(In("a.bin"), Enumerable.Repeat((byte)'X', 10000).ToArray());
			var p = Connect("sz a.bin", Protocol.ProtocolType.ZModem);
			p.ZModem.ReceiveDirectory = Path.Combine(_Dir, "in");
			// With ResumeTransfer the 10000 'X' bytes already in in/a.bin are kept and only the
			// rest is taken from sz, so the file ends as 10000 X's followed by bytes 10000 onward
			// of the source.
			p.ZModem.ResumeTransfer = true;
			int total = 0, errors = 0;
			((WinsockPort)p.Port).ReadDataFilter += (s, e) =>
			{
				// damage one byte in the middle of the data once: the receiver must ask again (ZRPOS)
				byte[] d = e.UnfilteredData;
				// The chunk that first brings the running total to 30000 or more gets its last
				// byte flipped; total stays at or above 30000 from then on, so no later chunk is
				// touched.
				if (total < 30000 && (total += d.Length) >= 30000) { d = (byte[])d.Clone(); d[d.Length - 1] ^= 0x55; e.FilteredData = d; }
			};
			Assert.Equal(ProtocolError.None, Run(p, false, e => errors = Math.Max(errors, e.NumErrors)));
			Assert.Equal(Enumerable.Repeat((byte)'X', 10000).Concat(a.Skip(10000)), File.ReadAllBytes(In("a.bin")));
			// NumErrors above zero shows the damaged byte was detected and the transfer still
			// completed.
			Assert.True(errors > 0);
		}

		[Fact]
		public void ZModemCancelAndVanishingPeerEndWithErrors()
		{
			MakeFile(In("big.bin"), 4000000, 11);
			var p = Connect("rz", Protocol.ProtocolType.ZModem);
			p.Filename = In("big.bin");
			// Cancelling once more than 100000 bytes are sent must end Cancelled, and rz must not
			// have written the whole 4000000-byte file.
			Assert.Equal(ProtocolError.Cancelled, Run(p, true, e => { if (e.BytesTransferred > 100000) p.Cancel(); }));
			Assert.False(File.Exists(Out("big.bin")) && new FileInfo(Out("big.bin")).Length == 4000000);

			p = Connect("sleep 1", Protocol.ProtocolType.ZModem);
			// The peer sends nothing and closes the connection after a second, so receiving ends
			// with PortClosed.
			Assert.Equal(ProtocolError.PortClosed, Run(p, false));
		}

		[Fact]
		public void ZModemSendsOverComPort()
		{
			byte[] a = MakeFile(In("c.bin"), 20000, 12);
			string pty = Path.Combine(_Dir, "com40");
			// One pty linked as com40, its other side running rz; wait-slave holds socat until the
			// pty is opened.
			_Peer = Process.Start(new ProcessStartInfo("socat", "pty,link=" + pty + ",raw,echo=0,wait-slave \"SYSTEM:cd " + Out("") + " && sleep 0.3 && exec rz 2>/dev/null\"") { UseShellExecute = false });
			Assert.True(WinsockTests.WaitUntil(() => File.Exists(pty)));
			Environment.SetEnvironmentVariable("TRANSPORT_COM40", pty);
			var port = new ComPort { ComNumber = 40 };
			_Open.Add(port);
			port.Open = true;
			var p = new Protocol { Port = port, TransferProtocol = Protocol.ProtocolType.ZModem, Filename = In("c.bin") };
			_Open.Add(p);
			Assert.Equal(ProtocolError.None, Run(p, true));
			Assert.Equal(a, File.ReadAllBytes(Out("c.bin")));
		}
	}
}
