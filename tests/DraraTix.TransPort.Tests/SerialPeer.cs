/*
 * Gives each serial test a pseudo-terminal made by socat whose other side is a loopback TCP
 * connection, so bytes the port writes can be read from Stream and bytes written to Stream reach
 * the port. The constructor picks a COM number, publishes the pty path in a TRANSPORT_COMn
 * environment variable, starts socat and polls until it can connect. Dispose closes the
 * connection, ends socat and clears the variable. Stty lets tests check the line settings the
 * driver applied to the pty.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DraraTix.TransPort.Tests
{
	/// <summary>
	/// A socat pty that the Win32 stand-in opens as COMn (TRANSPORT_COMn); the far end of the
	/// line is a TCP connection to socat on 127.0.0.1.
	/// </summary>
	public sealed class SerialPeer : IDisposable
	{
		/// <summary>
		/// Shared by all peers: the first one gets COM12, the next COM13, and Interlocked.Increment
		/// keeps the numbers distinct when tests run in parallel.
		/// </summary>
		static int _next = 11;
		readonly Process _socat;
		public readonly int ComNumber;
		public readonly string Path;
		public readonly TcpClient Far;
		public NetworkStream Stream { get { return Far.GetStream(); } }

		public SerialPeer()
		{
			ComNumber = Interlocked.Increment(ref _next);
			Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "transport-com" + ComNumber + "-" + Process.GetCurrentProcess().Id);
			// Binding to port 0 lets the OS choose a free port, which is read and released so
			// socat can listen on it.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			_socat = Process.Start(new ProcessStartInfo("socat",
				string.Format("pty,link={0},raw,echo=0 tcp-listen:{1},bind=127.0.0.1,reuseaddr", Path, port)) { UseShellExecute = false });
			Environment.SetEnvironmentVariable("TRANSPORT_COM" + ComNumber, Path);
			// Tries to connect only once socat has created the pty link, every 20 ms; a
			// SocketException after more than 100 tries is rethrown.
			for (int i = 0; Far == null; i++)
			{
				try { if (File.Exists(Path)) Far = new TcpClient("127.0.0.1", port); }
				catch (SocketException) { if (i > 100) throw; }
				Thread.Sleep(20);
			}
			Stream.ReadTimeout = 5000;
		}

		public string Read(int count) { return WinsockTests.ReadAll(Stream, count); }

		public void Write(string s) { var b = System.Text.Encoding.ASCII.GetBytes(s); Stream.Write(b, 0, b.Length); }

		/// <summary>What stty reports of the pty's settings.</summary>
		public string Stty()
		{
			var p = Process.Start(new ProcessStartInfo("stty", "-a -F " + Path) { UseShellExecute = false, RedirectStandardOutput = true });
			string s = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return s;
		}

		public void Dispose()
		{
			Far.Close();
			if (!_socat.HasExited) _socat.Kill();
			_socat.WaitForExit();
			Environment.SetEnvironmentVariable("TRANSPORT_COM" + ComNumber, null);
		}
	}
}
