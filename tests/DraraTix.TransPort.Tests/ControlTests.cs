/*
 * Drives the WinForms controls of the TransPort library against real loopback sockets and serial
 * peers: a TTYTerminal fed by a WinsockPort, StatusLight indicators tied to Winsock and COM ports,
 * and the ComNumberSelector dialog. Controls update through the message loop, so checks poll with
 * Until, which pumps Application.DoEvents, rather than plain sleeps. Modal dialogs block the test
 * thread inside Show, so WhenShown arms a WinForms timer first, and its Tick, raised from the
 * dialog's own modal loop, finds the dialog and presses its buttons. Each socket test opens a
 * listener on a port the OS picks and accepts the single client the port makes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DraraTix.TransPort;
using Xunit;

namespace DraraTix.TransPort.Tests
{
	public class ControlTests
	{
		/// <summary>Pumps the UI thread until cond holds or ms pass.</summary>
		internal static bool Until(Func<bool> cond, int ms = 5000)
		{
			// The test thread is the UI thread of the shown forms, so waiting here must keep their
			// messages flowing.
			var sw = Stopwatch.StartNew();
			// DoEvents runs queued control messages and timer ticks; the 10 ms sleep keeps the
			// loop from spinning.
			while (!cond() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
			// Checks once more after the loop, so a condition that turned true during the last
			// sleep still counts.
			return cond();
		}

		/// <summary>Runs act on the first open form of type T once it shows (for modal dialogs).</summary>
		internal static void WhenShown<T>(Action<T> act, Func<T, bool> which = null) where T : Form
		{
			// A WinForms timer ticks on whichever message loop is running, including the modal
			// loop of ShowDialog, so the callback can reach a dialog while the test thread is
			// blocked inside it.
			var timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += (s, e) =>
			{
				// Visible skips forms that exist but are not yet shown; which narrows the match,
				// e.g. to a message box other than the selector that opened it.
				var f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && (which == null || which(x)));
				// The timer is disposed before act runs, so each WhenShown fires at most once,
				// even when act opens further dialogs that keep the loop alive.
				if (f != null) { timer.Dispose(); act(f); }
			};
			timer.Start();
		}

		internal static T Find<T>(Control parent, string name) where T : Control
		{
			// Searches the whole control tree; Single throws unless exactly one control has that
			// name.
			return (T)parent.Controls.Find(name, true).Single();
		}

		/// <summary>
		/// Exposes the protected OnKeyPress so a test can type a key as if the user pressed it.
		/// </summary>
		class KeyTerminal : TTYTerminal
		{
			public void Key(char c) { OnKeyPress(new KeyPressEventArgs(c)); }
		}

		/// <summary>
		/// Connect returns with the port already connected, and the listener's backlog holds the
		/// socket until AcceptTcpClient takes it, so no second thread is needed.
		/// </summary>
		static WinsockPort Connect(TcpListener listener, out TcpClient peer)
		{
			var wp = new WinsockPort();
			wp.RemoteAddress.Address = "127.0.0.1";
			wp.RemoteAddress.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			wp.Connect();
			peer = listener.AcceptTcpClient();
			return wp;
		}

		static void Send(TcpClient peer, string s)
		{
			var b = Encoding.ASCII.GetBytes(s);
			peer.GetStream().Write(b, 0, b.Length);
		}

		[Fact]
		public void TerminalShowsReceivedDataAndSendsKeys()
		{
			// Port 0 lets the OS choose a free port, which is read back from LocalEndpoint.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using (var form = new Form())
			{
				// MaxRows 20 caps the held lines, and the 30-line burst below overflows that cap.
				var tty = new KeyTerminal { Active = true, MaxRows = 20 };
				form.Controls.Add(tty);
				form.Show();
				TcpClient peer;
				using (var wp = Connect(listener, out peer))
				using (peer)
				{
					tty.Port = wp;
					// The backspace moves back over Z so W overwrites it, giving "XYW"; the final
					// CRLF opens a third, empty line, hence NumLines == 3.
					Send(peer, "abc\r\nXYZ\bW\r\n");
					Assert.True(Until(() => tty.NumLines == 3));
					Assert.Equal("abc", tty.GetLine(0));
					Assert.Equal("XYW", tty.GetLine(1));
					// Text joins the lines with no separator between them.
					Assert.Equal("abcXYW", tty.Text);
					var bar = tty.Controls.OfType<VScrollBar>().Single();
					bar.Value = bar.Maximum;	// a click on the bar while fewer lines than rows are held
					Assert.Equal(0, tty.TopIndex);

					// The key goes out through the attached port to the peer.
					tty.Key('k');
					var buf = new byte[1];
					peer.GetStream().ReadTimeout = 5000;
					// Read blocks until the byte arrives or the 5 s timeout throws.
					Assert.Equal(1, peer.GetStream().Read(buf, 0, 1));
					Assert.Equal((byte)'k', buf[0]);

					Send(peer, string.Concat(Enumerable.Range(0, 30).Select(i => "line" + i + "\r\n")));
					// With 20 lines held, the trailing CRLF leaves an empty last line at index 19,
					// so line29 sits at index 18.
					Assert.True(Until(() => tty.GetLine(18) == "line29"));
					Assert.Equal(20, tty.NumLines);
					Assert.Equal("line11", tty.GetLine(0)); // 33 lines (the echoed "k" starts line 2), oldest 13 dropped
					wp.Disconnect();
				}
			}
			listener.Stop();
		}

		[Fact]
		public void StatusLightsFollowWinsockPort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using (var form = new Form())
			using (var wp = new WinsockPort())
			{
				// LitTimeout 300 lets the RX light go dark again once data stops, which the second
				// Until below waits for.
				var rx = new StatusLight { StatusLightType = StatusLightType.RX, LitTimeout = 300 };
				var dcd = new StatusLight { StatusLightType = StatusLightType.DCD };
				form.Controls.Add(rx);
				form.Controls.Add(dcd);
				form.Show();
				rx.Port = wp;
				dcd.Port = wp;
				rx.Active = dcd.Active = true;
				Assert.False(dcd.Lit);

				wp.RemoteAddress.Address = "127.0.0.1";
				wp.RemoteAddress.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
				wp.Connect();
				using (var peer = listener.AcceptTcpClient())
				{
					// Checked without pumping: DCD is already lit when Connect returns, while RX
					// stays dark until data arrives.
					Assert.True(dcd.Lit);
					Assert.False(rx.Lit);
					Send(peer, "data");
					Assert.True(Until(() => rx.Lit));
					Assert.True(Until(() => !rx.Lit));
					wp.Disconnect();
				}
				// After the disconnect the DCD light must go dark again.
				Assert.True(Until(() => !dcd.Lit));
			}
			listener.Stop();
		}

		[Fact]
		public void StatusLightFollowsComPortDcd()
		{
			using (var peer = new SerialPeer())
			using (var form = new Form())
			using (var port = new ComPort())
			{
				var dcd = new StatusLight { StatusLightType = StatusLightType.DCD, Port = port };
				form.Controls.Add(dcd);
				form.Show();
				dcd.Active = true;
				// The port opens the COM number that the SerialPeer provides.
				port.ComNumber = peer.ComNumber;
				port.Open = true;
				Assert.True(Until(() => dcd.Lit));	// the stand-in wires DTR to DSR and DCD
				// Toggling DTR must toggle the light, so the light follows the modem line while
				// open, not just the open state.
				port.Dtr = false;
				Assert.True(Until(() => !dcd.Lit));
				port.Dtr = true;
				Assert.True(Until(() => dcd.Lit));
				port.Open = false;
				Assert.True(Until(() => !dcd.Lit));
			}
		}

		[Fact]
		public void TerminalEditsPastLineEnds()
		{
			// No form or port is needed: Write feeds text straight into the terminal.
			using (var tty = new TTYTerminal { Active = true })
			{
				tty.Write("ab\r\n\r\n");
				// Writing past the end of "ab" pads the gap with spaces: column 4 gives "ab", two
				// spaces, then "x".
				tty[0, 4] = 'x';
				Assert.Equal("ab  x", tty.GetLine(0));
				tty.Write("\bz");	// back onto the empty line above
				Assert.Equal("z", tty.GetLine(1));
				// RowInView holds for the last visible row, TopIndex + Rows - 1, and fails one row
				// past it.
				Assert.True(tty.RowInView(tty.TopIndex + tty.Rows - 1));
				Assert.False(tty.RowInView(tty.TopIndex + tty.Rows));
			}
		}

		[Fact]
		public void TerminalStopsAtDispose()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			TcpClient peer;
			using (var wp = Connect(listener, out peer))
			using (peer)
			{
				var form = new Form();
				// BlinkRate starts a cursor timer and Port wires incoming data: the two sources
				// that can still reach the control after it is disposed.
				var tty = new TTYTerminal { Active = true, BlinkRate = 250, Port = wp };
				form.Controls.Add(tty);
				form.Show();
				tty.ShowCursor();
				// With a false condition Until only pumps messages for the given time, here
				// letting the cursor blink.
				Until(() => false, 300);
				// Disposing the form also disposes the terminal it contains.
				form.Dispose();
				Send(peer, "late\r\n");
				Until(() => false, 1000);	// a blink tick or port data reaching it now throws on their threads
				Assert.True(tty.IsDisposed);
				wp.Disconnect();
			}
			listener.Stop();
		}

		[Fact]
		public void StatusLightFollowsTypeChangeWhileActive()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using (var form = new Form())
			using (var wp = new WinsockPort())
			{
				// The light starts as TX and is switched to RX while active and connected; it must
				// then light on received data.
				var light = new StatusLight { StatusLightType = StatusLightType.TX, LitTimeout = 300, Port = wp, Active = true };
				form.Controls.Add(light);
				form.Show();
				wp.RemoteAddress.Address = "127.0.0.1";
				wp.RemoteAddress.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
				wp.Connect();
				using (var peer = listener.AcceptTcpClient())
				{
					light.StatusLightType = StatusLightType.RX;
					Send(peer, "data");
					// The result is kept so the port is disconnected before the assertion can
					// throw.
					bool lit = Until(() => light.Lit);
					wp.Disconnect();
					Assert.True(lit);
				}
			}
			listener.Stop();
		}

		[Fact]
		public void StatusLightKeepsTextWithoutAutoText()
		{
			using (var light = new StatusLight { StatusLightType = StatusLightType.RX })
			{
				// With AutoText on, Text follows the type name.
				Assert.Equal("RX", light.Text);
				light.AutoText = false;
				light.Text = "Receive";
				// With AutoText off, changing the type leaves the user's text alone.
				light.StatusLightType = StatusLightType.TX;
				Assert.Equal("Receive", light.Text);
			}
		}

		[Fact]
		public void ComNumberSelectorListsAndPicksPorts()
		{
			using (var one = new SerialPeer())
			using (var two = new SerialPeer())
			{
				string[] listed = null;
				// The handler is armed before Show, which blocks in the dialog's modal loop until
				// a button closes it.
				WhenShown<ComNumberSelector>(f =>
				{
					var combo = Find<ComboBox>(f, "comboBoxComNumber");
					listed = combo.Items.Cast<string>().ToArray();
					// "abc" is not a number and the next entry is too large for an int; each OK
					// must raise a modal box, closed by the WhenShown armed just before, and leave
					// the selector open.
					combo.Text = "abc";
					WhenShown<Form>(box => box.Close(), box => box.Modal && box != f);
					Find<Button>(f, "buttonOK").PerformClick();
					combo.Text = "99999999999";
					WhenShown<Form>(box => box.Close(), box => box.Modal && box != f);
					Find<Button>(f, "buttonOK").PerformClick();
					// A valid item is picked only after both rejections; the nested WhenShown acts
					// on a later tick while the dialog is still up.
					WhenShown<ComNumberSelector>(open =>
					{
						combo.SelectedItem = two.ComNumber.ToString();
						Find<Button>(open, "buttonOK").PerformClick();
					});
				});
				// Show returns the chosen COM number, and the list taken earlier holds both peers'
				// ports.
				Assert.Equal(two.ComNumber, ComNumberSelector.Show());
				Assert.Contains(one.ComNumber.ToString(), listed);
				Assert.Contains(two.ComNumber.ToString(), listed);

				WhenShown<ComNumberSelector>(f => Find<Button>(f, "buttonCancel").PerformClick());
				// Cancel makes Show return 0 even when a current number is passed in.
				Assert.Equal(0, ComNumberSelector.Show(one.ComNumber));
			}
		}
	}
}
