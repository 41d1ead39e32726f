using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DraraTix.TransPort;

namespace DraraTix.TransPort.Example
{
	#region Program
	/// <summary>
	/// Starts the example on "host:port" (a WinsockPort) or "COMn" (a ComPort). Without an
	/// argument the ComNumberSelector asks for a COM port.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static int Main(string[] args)
		{
			string target = args.Length > 0 ? args[0] : null;
			if (target == null)
			{
				int comNumber = ComNumberSelector.Show();
				if (comNumber == 0)
				{
					return 1;
				}
				target = "COM" + comNumber;
			}
			Application.Run(new MainForm(target));
			return 0;
		}
	}
	#endregion

	#region MainForm
	/// <summary>
	/// A TTYTerminal and RX, TX and DCD StatusLights on one port, menu items that send and
	/// receive a file through a Protocol, and a Design window for the components.
	/// </summary>
	public class MainForm : Form
	{
		#region Private Members
		private IPort			_Port;
		private Protocol		_Protocol;
		private TTYTerminal		_Terminal;
		private Label			_Status;
		#endregion

		#region Constructor
		public MainForm(string target)
		{
			if (target.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
			{
				ComPort comPort = new ComPort();
				comPort.ComNumber = int.Parse(target.Substring(3));
				_Port = comPort;
			}
			else
			{
				WinsockPort winsockPort = new WinsockPort();
				IPEndPointHelper remote = IPEndPointHelper.FromString(target);
				winsockPort.RemoteAddress.Address = remote.Address;
				winsockPort.RemoteAddress.Port = remote.Port;
				winsockPort.WinsockError += delegate(object sender, WinsockErrorEventArgs e) { Say("Winsock error " + e.ErrorCode); };
				_Port = winsockPort;
			}

			_Protocol = new Protocol();
			_Protocol.Port = _Port;
			_Protocol.Progress += delegate(object sender, ProgressEventArgs e) { Say(string.Format("{0}: {1} of {2} bytes, {3} errors", e.CurrentState, e.BytesTransferred, e.TotalBytes, e.NumErrors)); };
			_Protocol.Completed += delegate(object sender, CompleteEventArgs e) { Say("Transfer complete: " + e.Error); _Terminal.Active = true; };

			_Terminal = new TTYTerminal();
			_Terminal.Dock = DockStyle.Fill;
			_Terminal.Port = _Port;
			_Terminal.HalfDuplex = true;
			_Terminal.Active = true;

			FlowLayoutPanel lights = new FlowLayoutPanel();
			lights.Dock = DockStyle.Top;
			lights.Height = 24;
			foreach (StatusLightType type in new StatusLightType[] { StatusLightType.RX, StatusLightType.TX, StatusLightType.DCD })
			{
				StatusLight light = new StatusLight();
				light.StatusLightType = type;
				light.LitTimeout = 200;
				light.Size = new Size(60, 18);
				light.Port = _Port;
				light.Active = true;
				lights.Controls.Add(light);
			}

			_Status = new Label();
			_Status.Dock = DockStyle.Bottom;
			_Status.Text = target;

			MenuStrip menu = new MenuStrip();
			ToolStripMenuItem file = new ToolStripMenuItem("&File");
			file.DropDownItems.Add("&Send file...", null, new EventHandler(OnSend));
			file.DropDownItems.Add("&Receive file...", null, new EventHandler(OnReceive));
			file.DropDownItems.Add("&Design...", null, new EventHandler(OnDesign));
			file.DropDownItems.Add("E&xit", null, delegate { Close(); });
			menu.Items.Add(file);

			Controls.Add(_Terminal);
			Controls.Add(lights);
			Controls.Add(_Status);
			Controls.Add(menu);
			MainMenuStrip = menu;
			Text = "TransPort example - " + target;
			ClientSize = new Size(680, 420);
		}
		#endregion

		#region Port
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			try
			{
				if (_Port is ComPort)
				{
					((ComPort)_Port).Open = true;
				}
				else
				{
					((WinsockPort)_Port).Connect();
				}
			}
			catch (TransPortException ex)
			{
				Say(ex.Message);
			}
			_Terminal.Focus();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			_Protocol.Dispose();
			((IDisposable)_Port).Dispose();
			base.OnFormClosed(e);
		}

		/// <summary>
		/// Shows a line in the status bar; port and protocol events call it from their threads.
		/// </summary>
		private void Say(string text)
		{
			BeginInvoke(new MethodInvoker(delegate { _Status.Text = text; }));
		}
		#endregion

		#region Menu
		/// <summary>
		/// Sends the chosen file with the Protocol's current TransferProtocol (ZModem unless the
		/// Design window changed it).
		/// </summary>
		private void OnSend(object sender, EventArgs e)
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					_Protocol.Filename = dialog.FileName;
					Start(_Protocol.Transmit);
				}
			}
		}

		/// <summary>
		/// XModem receives into the file chosen; YModem and ZModem receive into its folder under
		/// the names the sender gives.
		/// </summary>
		private void OnReceive(object sender, EventArgs e)
		{
			using (SaveFileDialog dialog = new SaveFileDialog())
			{
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					_Protocol.Filename = dialog.FileName;
					_Protocol.YModem.ReceiveDirectory = Path.GetDirectoryName(dialog.FileName);
					_Protocol.ZModem.ReceiveDirectory = Path.GetDirectoryName(dialog.FileName);
					Start(_Protocol.Receive);
				}
			}
		}

		/// <summary>
		/// Starts a transfer with the terminal off; a port that is not open shows in the status line.
		/// </summary>
		private void Start(Func<bool> transfer)
		{
			_Terminal.Active = false;
			try
			{
				transfer();
			}
			catch (TransPortException ex)
			{
				Say(ex.Message);
				_Terminal.Active = true;
			}
		}

		private void OnDesign(object sender, EventArgs e)
		{
			new DesignForm(_Protocol, (IComponent)_Port).Show(this);
		}
		#endregion
	}
	#endregion

	#region DesignForm
	/// <summary>
	/// Puts the example's Protocol and port, with an unopened port of the other kind, on a
	/// DesignSurface and shows the one picked in a PropertyGrid. The Verbs menu holds the picked
	/// component's designer verbs, as the designer's context menu would.
	/// </summary>
	public class DesignForm : Form
	{
		#region Private Members
		private DesignSurface		_Surface = new DesignSurface();
		private IDesignerHost		_Host;
		private IComponent[]		_Live;
		private ComboBox			_Components = new ComboBox();
		private PropertyGrid		_Grid = new PropertyGrid();
		private ToolStripMenuItem	_Verbs = new ToolStripMenuItem("&Verbs");
		#endregion

		#region Constructor
		public DesignForm(params IComponent[] live)
		{
			_Live = live;
			_Surface.BeginLoad(typeof(Form));
			_Host = (IDesignerHost)_Surface.GetService(typeof(IDesignerHost));
			foreach (IComponent component in live)
			{
				_Host.Container.Add(component, component.GetType().Name.ToLower() + "1");
			}
			Type other = live[1] is ComPort ? typeof(WinsockPort) : typeof(ComPort);
			_Host.CreateComponent(other, other.Name.ToLower() + "1");

			_Components.Dock = DockStyle.Top;
			_Components.DropDownStyle = ComboBoxStyle.DropDownList;
			foreach (IComponent component in _Host.Container.Components)
			{
				if (component != _Host.RootComponent)
				{
					_Components.Items.Add(component.Site.Name);
				}
			}
			_Components.SelectedIndexChanged += new EventHandler(OnPick);

			_Grid.Dock = DockStyle.Fill;
			Panel right = new Panel();
			right.Dock = DockStyle.Right;
			right.Width = 340;
			right.Controls.Add(_Grid);
			right.Controls.Add(_Components);

			Control view = (Control)_Surface.View;
			view.Dock = DockStyle.Fill;

			MenuStrip menu = new MenuStrip();
			_Verbs.DropDownOpening += new EventHandler(OnVerbsOpening);
			menu.Items.Add(_Verbs);

			Controls.Add(view);
			Controls.Add(right);
			Controls.Add(menu);
			MainMenuStrip = menu;
			Text = "Design";
			ClientSize = new Size(720, 480);
			_Components.SelectedIndex = 0;
		}
		#endregion

		#region Selection
		private void OnPick(object sender, EventArgs e)
		{
			IComponent component = _Host.Container.Components[(string)_Components.SelectedItem];
			_Grid.SelectedObject = component;
		}

		/// <summary>
		/// Lists the verbs afresh each time, so their checks follow the component.
		/// </summary>
		private void OnVerbsOpening(object sender, EventArgs e)
		{
			_Verbs.DropDownItems.Clear();
			IDesigner designer = _Host.GetDesigner((IComponent)_Grid.SelectedObject);
			if (designer == null)
			{
				return;
			}
			foreach (DesignerVerb verb in designer.Verbs)
			{
				DesignerVerb picked = verb;
				ToolStripMenuItem item = new ToolStripMenuItem(verb.Text);
				item.Checked = verb.Checked;
				item.Click += delegate { picked.Invoke(); _Grid.Refresh(); };
				_Verbs.DropDownItems.Add(item);
			}
		}

		/// <summary>
		/// The live components leave the surface before it is disposed, which disposes what it
		/// still holds.
		/// </summary>
		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			foreach (IComponent component in _Live)
			{
				_Host.Container.Remove(component);
			}
			_Surface.Dispose();
			base.OnFormClosed(e);
		}
		#endregion
	}
	#endregion
}
