/*
 * Tests the TransPort design-time pieces without Visual Studio: the Protocol designer's verbs and
 * wizard on a DesignSurface, the three ModEm option editors, and the data packet wizard, whose
 * expression is then checked against live TCP data. WhenShown and Find come from ControlTests.
 * Each test passes WhenShown an action that fills named controls and clicks a closing button, and
 * it does so before the call that opens that form.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using DraraTix.TransPort;
using DraraTix.TransPort.Design;
using Xunit;
using static DraraTix.TransPort.Tests.ControlTests;

namespace DraraTix.TransPort.Tests
{
	public class DesignTests
	{
		/// <summary>The property grid's side of a UITypeEditor: the context and the dialog service.</summary>
		class Grid : ITypeDescriptorContext, IWindowsFormsEditorService
		{
			public object Instance { get; set; }
			public IContainer Container { get { return null; } }
			public PropertyDescriptor PropertyDescriptor { get { return null; } }
			public void OnComponentChanged() { }
			public bool OnComponentChanging() { return true; }
			/// <summary>
			/// Editors that ask the context for IWindowsFormsEditorService get this object, so
			/// their dialog goes through the ShowDialog below and runs modally. Every other service
			/// request gets null.
			/// </summary>
			public object GetService(Type t) { return t == typeof(IWindowsFormsEditorService) ? this : null; }
			public void CloseDropDown() { }
			public void DropDownControl(Control c) { }
			public DialogResult ShowDialog(Form f) { return f.ShowDialog(); }
		}

		[Fact]
		public void ProtocolDesignerVerbsAndWizardSetTheProtocol()
		{
			using (var surface = new DesignSurface())
			{
				surface.BeginLoad(typeof(Form));
				var host = (IDesignerHost)surface.GetService(typeof(IDesignerHost));
				var port = (WinsockPort)host.CreateComponent(typeof(WinsockPort), "winsockPort1");
				var p = (Protocol)host.CreateComponent(typeof(Protocol), "protocol1");
				// The dictionary is built once. The Checked asserts later read these same verb
				// objects, and the results follow the Protocol's current setting.
				var verbs = ((ProtocolEditor)host.GetDesigner(p)).Verbs.Cast<DesignerVerb>().ToDictionary(v => v.Text);

				verbs["YModem G"].Invoke();
				Assert.Equal(Protocol.ProtocolType.YModem, p.TransferProtocol);
				Assert.Equal(YModemMode.YModemG, p.YModem.Mode);
				verbs["XModem CRC"].Invoke();
				Assert.Equal(Protocol.ProtocolType.XModem, p.TransferProtocol);
				Assert.Equal(XModemMode.XModemCrc, p.XModem.Mode);
				Assert.True(verbs["XModem CRC"].Checked);
				Assert.False(verbs["YModem G"].Checked);

				WhenShown<ProtocolWizard>(w =>
				{
					Find<ComboBox>(w, "cboxPort").SelectedItem = port;
					// Index 2 is the entry that yields ProtocolType.ZModem, as the assert after
					// the wizard shows.
					Find<ComboBox>(w, "cboxProtocolType").SelectedIndex = 2;
					Find<TextBox>(w, "edtFilename").Text = "/tmp/out.bin";
					Find<TextBox>(w, "numMaxErrors").Text = "7";
					Find<TextBox>(w, "edtZModemAttentionString").Text = "ATT";
					Find<CheckBox>(w, "checkZModemResumeTransfer").Checked = true;
					Find<Button>(w, "buttonFinish").PerformClick();
				});
				verbs["Edit Protocol..."].Invoke();
				Assert.Equal(Protocol.ProtocolType.ZModem, p.TransferProtocol);
				Assert.Same(port, p.Port);
				Assert.Equal("/tmp/out.bin", p.Filename);
				Assert.Equal(7, p.MaxErrors);
				Assert.Equal("ATT", p.ZModem.AttentionString);
				Assert.True(p.ZModem.ResumeTransfer);
				// The XModem mode set earlier by the "XModem CRC" verb is still there after the
				// wizard finishes.
				Assert.Equal(XModemMode.XModemCrc, p.XModem.Mode);
				Assert.True(verbs["ZModem"].Checked);
			}
		}

		[Fact]
		public void OptionEditorsReturnTheEditedOptions()
		{
			var grid = new Grid { Instance = new Protocol() };
			// Index 2 of cboxMode gives XModemMode.XModemCrc, as the next assert checks.
			WhenShown<XModemDesigner>(f => { Find<ComboBox>(f, "cboxMode").SelectedIndex = 2; Find<Button>(f, "btnOK").PerformClick(); });
			var x = (XModemOptions)new XModemEditor().EditValue(grid, grid, new XModemOptions());
			Assert.Equal(XModemMode.XModemCrc, x.Mode);

			WhenShown<YModemDesigner>(f =>
			{
				Find<ComboBox>(f, "cboxMode").SelectedIndex = 1;
				Find<TextBox>(f, "edtReceiveDirectory").Text = "/tmp/in";
				Find<Button>(f, "btnOK").PerformClick();
			});
			var y = (YModemOptions)new YModemEditor().EditValue(grid, grid, new YModemOptions());
			Assert.Equal(YModemMode.YModemG, y.Mode);
			Assert.Equal("/tmp/in", y.ReceiveDirectory);

			WhenShown<ZModemDesigner>(f =>
			{
				// Index 3 of cboxFileManagement maps to FileManagementOptions.CreateOrAppend.
				Find<ComboBox>(f, "cboxFileManagement").SelectedIndex = 3;
				Find<CheckBox>(f, "checkStripPathsOnReceive").Checked = false;
				Find<Button>(f, "btnOK").PerformClick();
			});
			var z = (ZModemOptions)new ZModemEditor().EditValue(grid, grid, new ZModemOptions());
			Assert.Equal(FileManagementOptions.CreateOrAppend, z.FileManagement);
			Assert.False(z.StripPathsOnReceive);

			// When the dialog is cancelled, EditValue hands back the very instance passed in
			// rather than a changed copy.
			WhenShown<ZModemDesigner>(f => Find<Button>(f, "btnCancel").PerformClick());
			var same = new ZModemOptions();
			Assert.Same(same, new ZModemEditor().EditValue(grid, grid, same));
		}

		[Fact]
		public void PacketWizardBuildsAnExpressionThatMatches()
		{
			// Port 0 lets the system choose a free loopback port, which is read back from
			// LocalEndpoint before connecting.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using (var wp = new WinsockPort())
			{
				var grid = new Grid { Instance = wp };
				WhenShown<WizardBase>(f =>
				{
					Find<RadioButton>(f, "radioButtonDelimitedString").Checked = true;
					Find<Button>(f, "buttonNext").PerformClick();
					Find<TextBox>(f, "textBoxDelimitedStringStart").Text = "<";
					Find<TextBox>(f, "textBoxDelimitedStringEnd").Text = ">";
					Find<CheckBox>(f, "checkBoxDelimitedStringGroup").Checked = true;
					Find<TextBox>(f, "textBoxDelimitedStringGroupName").Text = "body";
					Find<Button>(f, "buttonNext").PerformClick();
					Find<CheckBox>(f, "checkBoxEnable").Checked = true;
					Find<Button>(f, "buttonFinish").PerformClick();
				});
				new DataPacketEditor().EditValue(grid, grid, wp.DataPacket);
				var packet = wp.DataPacket.Packets.Cast<DataMatchPacket.Packet>().Single();
				// A start of "<", an end of ">" and the group name "body" produce a lazy named
				// group between the two delimiters.
				Assert.Equal("<(?'body'.*?)>", packet.Expression);
				Assert.True(packet.Enabled);

				string body = null;
				wp.DataPacketMatch += (s, e) => body = e.Match.Groups["body"].Value;
				wp.RemoteAddress.Address = "127.0.0.1";
				wp.RemoteAddress.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
				wp.Connect();
				using (var peer = listener.AcceptTcpClient())
				{
					// With "x<hi>", the leading 'x' lies outside the delimiters and is not
					// matched, so the body group captures "hi".
					peer.GetStream().Write(new byte[] { (byte)'x', (byte)'<', (byte)'h', (byte)'i', (byte)'>' }, 0, 5);
					// The match event fires after the bytes arrive over TCP, so the test waits
					// with Until rather than reading body right away.
					Assert.True(Until(() => body != null));
					Assert.Equal("hi", body);
					wp.Disconnect();
				}
			}
			listener.Stop();
		}
	}
}
