/*
 * Shows one port signal or activity as a lamp, drawn either as a colored ellipse or as an image,
 * with a text label beside it. Setting Port and Active attaches handlers to the port events that
 * StatusLightType selects, and every handler routes its change through InvokeLit so that Lit is
 * set on the control's own thread. RX and TX lights are switched on by data events and switched
 * off by a one-shot System.Threading.Timer after LitTimeout milliseconds. _AddedToDelegateChain
 * records whether handlers are attached. Detaching must run under the same port and type that
 * attached, so the Port and StatusLightType setters detach before changing and reattach
 * afterwards.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;


namespace DraraTix.TransPort
{


	public class StatusLight : TransPortBaseControl
	{
		private	System.ComponentModel.Container components = null;

		// Private Variables
		private bool				_Active				= false;
		/// <summary>
		/// The event source; its PortOpenClose event is subscribed whenever it is non-null,
		/// separately from the type-specific handlers.
		/// </summary>
		private IPort				_Port				= null;
		private bool				_Lit				= false;
		/// <summary>
		/// Decides which port events are attached and which flag the light mirrors; None attaches
		/// nothing.
		/// </summary>
		private StatusLightType		_StatusLightType	= StatusLightType.None;
		private Color				_LitColor			= Color.Red;
		private Color				_UnlitColor			= Color.Green;
		private Image				_LitImage			= null;
		private Image				_UnlitImage			= null;
		/// <summary>
		/// Milliseconds the RX or TX light stays on after the last triggering event, passed as the
		/// due time to _Timer.Change.
		/// </summary>
		private int					_LitTimeout			= 10;
		private Size				_LedSize			= new Size(14, 14);
		/// <summary>
		/// When true, images are scaled into a Height by Height square at the left; when false,
		/// they are drawn at their own size.
		/// </summary>
		private	bool				_ResizeImage		= true;
		private	bool				_AutoText			= true;
		/// <summary>
		/// True while the type-specific handlers are attached; it makes attach and detach
		/// idempotent, so no handler is subscribed twice.
		/// </summary>
		private bool				_AddedToDelegateChain	= false;
		/// <summary>
		/// Compared against TimerExpired handles and removed from the port's Timers on detach; only
		/// a value above zero counts as a held handle.
		/// </summary>
		private int					_RxTimerHandle		= 0;
		/// <summary>
		/// Created stopped and armed one-shot by the RX and TX handlers. Each Change restarts the
		/// countdown, so steady traffic keeps the light on.
		/// </summary>
		private System.Threading.Timer	_Timer			= null;

		TimerCallback rxTimerDelegate;
		// Delegates
		private delegate void SetLitTrueDelegate();
		private delegate void SetLitFalseDelegate();

		public StatusLight()
		{
			InitializeComponent();
			// The timer needs no port, so it exists before any property can arm it.
			InitFields();
		}

		private void InitFields()
		{
			// Initialize the delegate and timer
			rxTimerDelegate	= new TimerCallback( RxTimerCallback );
			// Timeout.Infinite for both the due time and the period creates the timer without
			// starting it.
			_Timer			= new System.Threading.Timer( rxTimerDelegate, null, Timeout.Infinite, Timeout.Infinite );
		}

		/// <summary>
		/// Handlers are detached before the timer is disposed, so the port stops calling into this
		/// control.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// This must run while _Port and the current type are still set, because they tell
				// it which handlers to detach.
				RemoveFromDelegateChain();
				if(_Port != null)
					_Port.PortOpenClose -= new PortOpenCloseEventHandler(StatusLight_PortOpenClose);
				if(_Timer != null)
				{
					_Timer.Dispose();
				}
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#region Properties

		[DefaultValue(false)]
		public bool Active
		{
			get{return _Active;}
			set
			{
				// Only a real change does any work, so setting the same value twice attaches
				// nothing extra.
				if(value != _Active)
				{
					// Without a port the flag is only stored; the Port setter reapplies it, and
					// the handlers attach once a port is assigned.
					if(_Port == null)
					{
						_Active = value;
						return;
					}

					// A type the port lacks leaves the light inactive.
					if(PortLacksType())
					{
						_Active = false;
						return;
					}

					// Example: for a ComPort with type CTS, setting Active to true subscribes
					// ModemStatusChange and lights the lamp from the current Cts.
					_Active = value;
					if(_Active)
						AddToDelegateChain();
					else
						RemoveFromDelegateChain();
				}
			}
		}
		
		[DefaultValue(false)]
		public bool Lit
		{
			get{return _Lit;}
			set
			{
				// LitChanged fires only on a real change, while the invalidate and repaint below
				// run on every set.
				if(_Lit != value)
				{
					_Lit = value;
					if(LitChanged != null)
					{
						LitChanged(this, new EventArgs());
					}
				}

				Invalidate();
				Update();
			}
		}

		[DefaultValue(null)]
		public IPort Port
		{
			get{return _Port;}
			set
			{
				if(value != _Port)
				{
					// Active is cleared first so that handlers leave the old port under its old
					// type. The PortOpenClose subscription then moves to the new port, and
					// restoring the saved flag attaches the handlers there.
					bool active = _Active;
					Active = false;
					if(_Port != null)
						_Port.PortOpenClose -= new PortOpenCloseEventHandler(StatusLight_PortOpenClose);

					_Port = value;
					if(_Port != null)
						_Port.PortOpenClose += new PortOpenCloseEventHandler(StatusLight_PortOpenClose);
					// With a null new port this only stores the flag.
					Active = active;
				}
			}
		}

		[DefaultValue(StatusLightType.None)]
		public StatusLightType StatusLightType
		{
			get{return _StatusLightType;}
			set
			{
				if(value != _StatusLightType)
				{
					// The handlers of the previous type are detached under that type, and those of
					// the new type are attached if the light was attached before. A type that a
					// WinsockPort cannot show leaves the light inactive, as Active does.
					bool added = _AddedToDelegateChain;
					RemoveFromDelegateChain();
					_StatusLightType = value;
					if(PortLacksType())
						_Active = false;
					else if(added)
						AddToDelegateChain();
					// The light is then refreshed from the current ComPort signal state.
					if(_Active && _Port is ComPort)
					{
						// A closed port turns the light off, but the switch below can still set it
						// from the port's flag.
						if(((ComPort)_Port).Open == false)
						{
							Lit = false;
						}

						// Break, RX and TX have no level to read and keep their current state;
						// Error, Ring and None are not listed and are likewise left unchanged.
						switch(_StatusLightType)
						{
							case StatusLightType.Break:
								break;
							case StatusLightType.CTS:
								Lit = ((ComPort)_Port).Cts;
								break;
							case StatusLightType.DCD:
								Lit = ((ComPort)_Port).Dcd;
								break;
							case StatusLightType.DSR:
								Lit = ((ComPort)_Port).Dsr;
								break;
							case StatusLightType.DTR:
								Lit = ((ComPort)_Port).Dtr;
								break;
							case StatusLightType.RTS:
								Lit = ((ComPort)_Port).Rts;
								break;
							case StatusLightType.RX:
								break;
							case StatusLightType.TX:
								break;
						}
					}
					// Reassigning AutoText runs SetText, which sets the label to the new type
					// name when AutoText is true.
					AutoText = _AutoText;
				}
			}
		}

		/// <summary>
		/// The attribute gives the designer an empty default; get and set pass straight through to
		/// the base.
		/// </summary>
		[DefaultValue("")]
		public override string Text
		{
			get{return base.Text;}
			set{base.Text = value;}
		}
		
		public Color LitColor
		{
			get{return _LitColor;}
			set
			{
				if(value != _LitColor)
				{
					_LitColor = value;
					Invalidate();
				}
			}
		}
		/// <summary>
		/// The designer persists the color only when it differs from the field's initial value, Red
		/// here and Green for UnlitColor.
		/// </summary>
		protected bool ShouldSerializeLitColor()
		{
			return _LitColor != Color.Red;
		}

		public Color UnlitColor
		{
			get{return _UnlitColor;}
			set
			{
				if(value != _UnlitColor)
				{
					_UnlitColor = value;
					Invalidate();
				}
			}
		}
		protected bool ShouldSerializeUnlitColor()
		{
			return _UnlitColor != Color.Green;
		}

		/// <summary>
		/// LitImage and UnlitImage repaint on every set, even when the same image is assigned.
		/// </summary>
		[DefaultValue(null)]
		public Image LitImage
		{
			get{return _LitImage;}
			set
			{
				_LitImage = value;
				Invalidate();
			}
		}

		[DefaultValue(null)]
		public Image UnlitImage
		{
			get{return _UnlitImage;}
			set
			{
				_UnlitImage = value;
				Invalidate();
			}
		}

		/// <summary>
		/// A new value takes effect at the next Change call; a countdown already running keeps its
		/// old due time.
		/// </summary>
		[DefaultValue(10)]
		public int LitTimeout
		{
			get{return _LitTimeout;}
			set
			{
				if(value != _LitTimeout)
				{
					_LitTimeout = value;
				}
			}
		}

		/// <summary>
		/// Sets the ellipse bounds and the text offset when no image applies; it does not resize
		/// the control.
		/// </summary>
		public Size LEDSize
		{
			get{return _LedSize;}
			set
			{
				if(value != _LedSize)
				{
					_LedSize = value;
					Invalidate();
				}
			}
		}

		[DefaultValue(true)]
		public bool ResizeImage
		{
			get{return _ResizeImage;}
			set
			{
				if(value != _ResizeImage)
				{
					_ResizeImage = value;
					Invalidate();
				}
			}
		}

		/// <summary>
		/// Repaints on every set; setting it to false keeps the current Text.
		/// </summary>
		public bool AutoText
		{
			get{return _AutoText;}
			set
			{
				_AutoText = value;
				SetText();
			}
		}

		#endregion

		public event EventHandler LitChanged;

		#region PortEvents
			/// <summary>
			/// Break mirrors e.Break, so a later error without a break turns it off. For Error the
			/// light is only turned on here, and StatusLight_PortOpenClose turns it off when the
			/// port closes.
			/// </summary>
			private void StatusLight_LineError(object sender, LineErrorEventArgs e)
			{
				if(_StatusLightType == StatusLightType.Break)
					InvokeLit(e.Break);
				else if(_StatusLightType == StatusLightType.Error)
					InvokeLit(true);
			}

			/// <summary>
			/// One ModemStatusChange handler serves every modem-line type; the switch picks the
			/// flag from the new status that matches the current type.
			/// </summary>
			private void StatusLight_ModemStatusChange(object sender, ModemStatusEventArgs e)
			{
				switch(_StatusLightType)
				{
					case StatusLightType.CTS:
						InvokeLit(e.CurrentModemStatus.Cts);
						break;
					case StatusLightType.DCD:
						InvokeLit(e.CurrentModemStatus.Dcd);
						break;
					case StatusLightType.DSR:
						InvokeLit(e.CurrentModemStatus.Dsr);
						break;
					case StatusLightType.DTR:
						InvokeLit(e.CurrentModemStatus.Dtr);
						break;
					case StatusLightType.Ring:
						InvokeLit(e.CurrentModemStatus.Ring);
						break;
					case StatusLightType.RTS:
						InvokeLit(e.CurrentModemStatus.Rts);
						break;
				}
			}

			/// <summary>
			/// TX lights as sending starts and stays lit until the timer armed by OutputBufferEmpty
			/// fires.
			/// </summary>
			private void StatusLight_DataSending(object sender, EventArgs e)
			{
				if(_StatusLightType == StatusLightType.TX)
				{
					InvokeLit(true);
				}
			}

			private void StatusLight_OutputBufferEmpty(object sender, EventArgs e)
			{
				if(_StatusLightType == StatusLightType.TX)
				{
					// Starts a one-shot countdown of _LitTimeout ms, after which RxTimerCallback
					// turns the light off.
					_Timer.Change(_LitTimeout, Timeout.Infinite);
				}
			}

			private void StatusLight_DataAvail(object sender, DataAvailEventArgs e)
			{
				if(_StatusLightType == StatusLightType.RX)
				{
					InvokeLit(true);
					// Every arrival restarts the countdown. With LitTimeout 10 and data every 5 ms
					// the light stays on, and it goes off 10 ms after the last arrival.
					_Timer.Change(_LitTimeout, Timeout.Infinite);
				}
			}

			private void StatusLight_TimerExpired(object sender, TimerExpiredEventArgs e)
			{
				// The handle check ignores expirations of other timers on the same port.
				if((e.Handle == _RxTimerHandle) && (_StatusLightType == StatusLightType.RX))
				{
					InvokeLit(false);
				}
			}
		#endregion

		#region InvokeMethods
		private void SetLitTrueHandler()
		{
			Lit = true;
		}

		private void SetLitFalseHandler()
		{
			Lit = false;
		}

		/// <summary>
		/// Lit repaints synchronously with Update(), so it must run on the thread that owns the
		/// control. Invoke blocks the port's event thread until the UI thread has handled the
		/// change. Before the window exists (Active set in InitializeComponent) Lit is set here.
		/// </summary>
		private void InvokeLit(bool lit)
		{
			if(!InvokeRequired)
			{
				Lit = lit;
			}
			else if(lit == true)
			{
				Invoke(new SetLitTrueDelegate(SetLitTrueHandler), null);
			}
			else
			{
				Invoke(new SetLitFalseDelegate(SetLitFalseHandler), null);
			}
		}
		#endregion

		#region TimerCallbacks
		/// <summary>
		/// Runs on a thread-pool thread when _Timer fires, so it must go through InvokeLit; it
		/// serves both RX and TX.
		/// </summary>
		private void RxTimerCallback(object state)
		{
			InvokeLit(false);
		}
		#endregion

		#region Delegate Chaining
		/// <summary>
		/// Only an active light reacts; an inactive one keeps its handlers detached across open and
		/// close.
		/// </summary>
		private void StatusLight_PortOpenClose(object sender, PortOpenCloseEventArgs e)
		{
			if(_Active)
			{
				if(e.Open)
				{
					// Attaching again reads the signal state that the port opened with.
					RemoveFromDelegateChain();
					AddToDelegateChain();
				}
				else
				{
					// On close the handlers are detached but _Active stays true, so the next open
					// reattaches them.
					RemoveFromDelegateChain();
				}

				// Winsock Exceptions

				if(_Port.GetType() == typeof(WinsockPort) &&
					_StatusLightType == StatusLightType.DCD)
				{
					// A WinsockPort raises no modem events, so its DCD light follows open and
					// close directly.
					InvokeLit(e.Open);
				}

				// Any close turns the light off, including a WinsockPort DCD light already set
				// above.
				if(!e.Open)
					InvokeLit(false);
			}
		}

		/// <summary>
		/// A WinsockPort supports only the DCD, RX, TX and None types; the casts to ComPort in
		/// AddToDelegateChain would fail for any other.
		/// </summary>
		private bool PortLacksType()
		{
			// Example: a WinsockPort with type CTS returns true, so Active stays false and no
			// ComPort cast runs.
			return _Port is WinsockPort &&
				_StatusLightType != StatusLightType.DCD &&
				_StatusLightType != StatusLightType.RX &&
				_StatusLightType != StatusLightType.TX &&
				_StatusLightType != StatusLightType.None;
		}

		private void AddToDelegateChain()
		{
			// A second subscription would call each handler twice per event.
			if(_AddedToDelegateChain)
				return;


			_Port.Log.AddDebugEntry(DebugLogType.StatusLight, DebugLogSubType.Start, _StatusLightType.ToString());

			switch(_StatusLightType)
			{
				case StatusLightType.Break:
					((ComPort)_Port).LineError += new LineErrorEventHandler(StatusLight_LineError);
					break;
				// Signal types first set the light from the port's present flag, so it is correct
				// before any ModemStatusChange arrives.
				case StatusLightType.CTS:
					InvokeLit(((ComPort)_Port).Cts);
					((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
					break;
				case StatusLightType.DCD:
					if(_Port is ComPort)
					{
						InvokeLit(((ComPort)_Port).Dcd);
						((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
					}
					else
					{
						// For a WinsockPort the DCD light shows Connected.
						InvokeLit(((WinsockPort)_Port).Connected);
					}
					break;
				case StatusLightType.DSR:
					InvokeLit(((ComPort)_Port).Dsr);
					((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
					break;
				case StatusLightType.DTR:
					InvokeLit(((ComPort)_Port).Dtr);
					((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
					break;
				case StatusLightType.Error:
					((ComPort)_Port).LineError += new LineErrorEventHandler(StatusLight_LineError);
					break;
				// Ring is not read on attach, so the light keeps its state until the next modem
				// event.
				case StatusLightType.Ring:
					((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
					break;
				case StatusLightType.RTS:
					InvokeLit(((ComPort)_Port).Rts);
					((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
					break;
				// RX and TX use events that every IPort has, so they also work with a WinsockPort.
				case StatusLightType.RX:
					_Port.DataAvail += new DataAvailEventHandler(StatusLight_DataAvail);
					_Port.TimerExpired += new TimerExpiredEventHandler(StatusLight_TimerExpired);
					break;
				case StatusLightType.TX:
					_Port.DataSending += new DataSendingEventHandler(StatusLight_DataSending);
					_Port.OutputBufferEmpty += new OutputBufferEmptyEventHandler(StatusLight_OutputBufferEmpty);
					break;
				case StatusLightType.None:
					break;
			}
			_AddedToDelegateChain = true;
		}

		private void RemoveFromDelegateChain()
		{
			if(_AddedToDelegateChain == false)
				return;

			// With no port there is nothing to detach from, so only the flag is cleared.
			if(_Port == null)
			{
				_AddedToDelegateChain = false;
				return;
			}
			
			_Port.Log.AddDebugEntry(DebugLogType.StatusLight, DebugLogSubType.Remove, _StatusLightType.ToString());

			// The cases must mirror AddToDelegateChain for the same type, which is why callers
			// detach before changing _StatusLightType.
			switch(_StatusLightType)
			{
				case StatusLightType.Break:
					((ComPort)_Port).LineError -= new LineErrorEventHandler(StatusLight_LineError);
					break;
				case StatusLightType.CTS:
					((ComPort)_Port).ModemStatusChange -= new ModemStatusEventHandler(StatusLight_ModemStatusChange);
					break;
				case StatusLightType.DCD:
					if(_Port is ComPort)
					{
						((ComPort)_Port).ModemStatusChange -= new ModemStatusEventHandler(StatusLight_ModemStatusChange);
					}
					break;
				case StatusLightType.DSR:
					((ComPort)_Port).ModemStatusChange -= new ModemStatusEventHandler(StatusLight_ModemStatusChange);
					break;
				case StatusLightType.DTR:
					((ComPort)_Port).ModemStatusChange -= new ModemStatusEventHandler(StatusLight_ModemStatusChange);
					break;
				case StatusLightType.Error:
					((ComPort)_Port).LineError -= new LineErrorEventHandler(StatusLight_LineError);
					break;
				case StatusLightType.Ring:
					((ComPort)_Port).ModemStatusChange -= new ModemStatusEventHandler(StatusLight_ModemStatusChange);
					break;
				case StatusLightType.RTS:
					((ComPort)_Port).ModemStatusChange -= new ModemStatusEventHandler(StatusLight_ModemStatusChange);
					break;
				case StatusLightType.RX:
					// A port timer is removed only when a handle is held, and the handle is reset
					// so that a later TimerExpired cannot match it.
					if(_RxTimerHandle > 0)
					{
						_Port.Timers.Remove(_RxTimerHandle);
					}
					_RxTimerHandle = 0;
					_Port.TimerExpired -= new TimerExpiredEventHandler(StatusLight_TimerExpired);
					_Port.DataAvail -= new DataAvailEventHandler(StatusLight_DataAvail);
					break;
				case StatusLightType.TX:
					_Port.DataSending -= new DataSendingEventHandler(StatusLight_DataSending);
					_Port.OutputBufferEmpty -= new OutputBufferEmptyEventHandler(StatusLight_OutputBufferEmpty);
					break;
				case StatusLightType.None:
					break;
			}
			_AddedToDelegateChain = false;
		}
		#endregion

		/// <summary>
		/// While AutoText is true this sets Text to the type name, such as "CTS".
		/// </summary>
		private void SetText()
		{
			// With AutoText false, the user's Text is left as it is, but the control still
			// repaints.
			if(_AutoText)
				Text = _StatusLightType.ToString();
			Invalidate();
		}

		protected void DrawText(Graphics g)
		{
			// Text starts 2 pixels right of the lamp. The default 14-pixel LED gives x = 16, and a
			// resized image in a 20-pixel-high control gives x = 22.
			int pos = _LedSize.Width + 2;
			if(Lit && _LitImage != null)
			{
				pos = _ResizeImage ? Height + 2 : _LitImage.Width + 2;
			}
			if(!Lit && _UnlitImage != null)
			{
				pos = _ResizeImage ? Height + 2 : _UnlitImage.Width + 2;
			}
			
			// The rectangle is as wide as the whole control but starts at pos, so text running
			// past the right edge is cut off by the control's bounds.
			RectangleF rect = new RectangleF(pos, 0, Width, Height);
			g.DrawString(Text, Font, new SolidBrush(ForeColor), rect);
		}
		
		#region Events

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint (e);

			// The image target is a Height by Height square at the top left.
			Rectangle		rect = Rectangle.FromLTRB(0, 0, Height, Height);
			if(Lit)
			{
				if(_LitImage != null)
				{
					// Resizing maps the whole source image onto that square; otherwise the image
					// is drawn at its own pixel size from the origin.
					if(_ResizeImage)
						e.Graphics.DrawImage(_LitImage, rect, Rectangle.FromLTRB(0, 0, _LitImage.Width, _LitImage.Height), GraphicsUnit.Pixel);
					else
						e.Graphics.DrawImage(_LitImage, 0, 0);
				}
				else
				{
					Pen pen = new Pen(Color.Black);
					// Without an image the lamp uses LEDSize rather than the control height, and
					// the fill follows the outline on the same bounds.
					rect = Rectangle.FromLTRB(0, 0, _LedSize.Width, _LedSize.Height);
					
					e.Graphics.DrawEllipse(pen, rect);
					e.Graphics.FillEllipse(new SolidBrush(_LitColor), rect);
				}
			}
			else
			{
				if(_UnlitImage != null)
				{
					if(_ResizeImage)
						e.Graphics.DrawImage(_UnlitImage, rect, Rectangle.FromLTRB(0, 0, _UnlitImage.Width, _UnlitImage.Height), GraphicsUnit.Pixel);
					else
						e.Graphics.DrawImage(_UnlitImage, 0, 0);
				}
				else
				{
					Pen pen = new Pen(Color.Black);
					rect = Rectangle.FromLTRB(0, 0, _LedSize.Width, _LedSize.Height);
					
					e.Graphics.DrawEllipse(pen, rect);
					e.Graphics.FillEllipse(new SolidBrush(_UnlitColor), rect);
				}
			}

			// Text is drawn last, on the same Graphics, once the lamp has been painted.
			DrawText(e.Graphics);
		}
		#endregion
	}
}
