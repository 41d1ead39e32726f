using System;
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
		[Fact]
		public void ClientConnectsSendsAndReceives()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			var received = new StringBuilder();
			var got = new ManualResetEvent(false);
			using (var wp = new WinsockPort())
			{
				wp.DataAvail += (s, e) => { lock (received) { received.Append(Encoding.ASCII.GetString(e.Data(), 0, e.Size)); if (received.ToString().Contains("pong")) got.Set(); } };
				wp.RemoteAddress.Address = "127.0.0.1";
				wp.RemoteAddress.Port = port;
				wp.Connect();
				Assert.True(wp.Connected);
				using (var peer = listener.AcceptTcpClient())
				{
					wp.Put("ping");
					var buf = new byte[4];
					var stream = peer.GetStream();
					int n = 0;
					while (n < 4) n += stream.Read(buf, n, 4 - n);
					Assert.Equal("ping", Encoding.ASCII.GetString(buf));
					stream.Write(Encoding.ASCII.GetBytes("pong"), 0, 4);
					Assert.True(got.WaitOne(5000));
				}
				wp.Disconnect();
				Assert.False(wp.Connected);
			}
			listener.Stop();
		}
	}
}
