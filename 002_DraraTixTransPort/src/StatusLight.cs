/*
 * Draws an LED-style indicator, either a colored ellipse or an image, with caption text beside it,
 * and mirrors one line or activity of an IPort chosen by StatusLightType. While Active,
 * AddToDelegateChain subscribes only the port events that type needs, and RemoveFromDelegateChain
 * unsubscribes them, with _AddedToDelegateChain keeping the two paired. The Port and
 * StatusLightType setters deactivate before they change anything and reactivate afterwards, so the
 * attached handlers always match the current type. Handlers can run on any thread, so they set the
 * light through InvokeLit. RX and TX flashes are turned off by a one-shot System.Threading.Timer
 * after LitTimeout milliseconds.
 */
using System;
using System.Drawing;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;

namespace DraraTix.TransPort
{
	public class StatusLight : TransPortBaseControl
	{
        /// <summary>
        /// Parameterless delegates let InvokeLit marshal a fixed true or false to the UI thread
        /// without passing arguments through Invoke.
        /// </summary>
        private delegate void SetLitTrueDelegate();
		private delegate void SetLitFalseDelegate();

		private System.ComponentModel.Container components = null;
		
		/// <summary>
		/// Requested on-state. It can be true while _AddedToDelegateChain is false, for example
		/// while no port is set or after the port has closed.
		/// </summary>
		private bool _Active = false;
		private IPort _Port = null;
		private bool _Lit = false;
		private StatusLightType _StatusLightType = StatusLightType.None;
		private Color _LitColor = Color.Red;
		private Color _UnlitColor = Color.Green;
		/// <summary>
		/// Milliseconds an RX or TX flash stays lit, passed as the due time to _Timer.Change.
		/// </summary>
		private int _LitTimeout = 10;
		private Image _LitImage = null;
		private Image _UnlitImage = null;
		/// <summary>
		/// Size of the drawn ellipse when no image applies; its width also sets the caption's left
		/// offset in DrawText.
		/// </summary>
		private Size _LedSize = new Size(14, 16);
		private bool _ResizeImage = true;

		private bool _AutoText = true;
		/// <summary>
		/// True while this control's handlers are attached to _Port; it keeps handlers from being
		/// subscribed twice or unsubscribed without having been added.
		/// </summary>
		private bool _AddedToDelegateChain = false;
		/// <summary>
		/// Handle compared against TimerExpired events for the RX type; RemoveFromDelegateChain
		/// removes it from _Port.Timers when it is positive and then resets it to 0.
		/// </summary>
		private int _RxTimerHandle = 0;

		//Timer stuff.
		private System.Threading.Timer _Timer;
		private System.Threading.TimerCallback rxTimerDelegate;
		/// <summary>
		/// A due time and period of -1 create the timer stopped; it only fires after the RX or TX
		/// handlers call Change.
		/// </summary>
		void InitFields() 
		{
		    rxTimerDelegate = new System.Threading.TimerCallback(RxTimerCallback);
		    _Timer = new System.Threading.Timer(rxTimerDelegate, null, -1, -1);
		}


		/// <summary>
		/// All port subscriptions, including PortOpenClose, are removed before the timer is
		/// disposed, so later port events no longer reach this control.
		/// </summary>
		protected override void Dispose(bool disposing) 
		{
			if(disposing) 
			{
				//Remove event handler hooks.
				RemoveFromDelegateChain();
				if (_Port != null) _Port.PortOpenClose -= new PortOpenCloseEventHandler(StatusLight_PortOpenClose);
				if(_Timer != null)
				{
					_Timer.Dispose();
				}

				if(components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Designer Code

		private void InitializeComponent() 
		{
			components = new System.ComponentModel.Container();
		}

		#endregion

        #region StatusLight Specific Methods, Properties and Events
        [DefaultValue(false)]
        public bool Active
        {
            get { return _Active; }
            set
            {
                // Assigning the current value returns at once, so setting the same flag never
                // re-hooks handlers.
                if (value != _Active)
                {
                    // Without a port only the flag is stored. Example: Active = true with no port
                    // stores true; assigning Port then saves true, forces false, attaches the port
                    // and sets true again, which runs AddToDelegateChain.
                    if (_Port == null)
                    {
                        _Active = value;
                        return;
                    }
                    // The check comes before any assignment, so requesting true for, say, CTS on a
                    // WinsockPort leaves Active reading false and attaches nothing.
                    if ((_Port is WinsockPort) && (_StatusLightType != StatusLightType.DCD) && (_StatusLightType != StatusLightType.RX) && (_StatusLightType != StatusLightType.TX) && (_StatusLightType != StatusLightType.None))
                    {
                        //For WinsockPort, the only allowable values for StatusLightType are:
                        // DCD, RX, TX and None.  All of the others require serial comm operations.
                        _Active = false;
                        return;
                    }
                    _Active = value;
                    // AddToDelegateChain picks handlers by _StatusLightType, so the type must
                    // already hold its new value when this runs.
                    if (_Active) AddToDelegateChain();
                    else RemoveFromDelegateChain();
                }
            }
        }
        [DefaultValue(false)]
        public bool Lit
        {
            get { return _Lit; }
            set
            {
                // LitChanged fires only on a real change, but every assignment repaints.
                if (_Lit != value)
                {
                    _Lit = value;
                    if (LitChanged != null) LitChanged(this, EventArgs.Empty);
                }
                Invalidate();
                // Update paints at once instead of waiting for the message queue.
                Update();
            }
        }
        public event EventHandler LitChanged;
        [DefaultValue(null)]
        public IPort Port
        {
            get { return _Port; }
            set
            {
                // Reference comparison; assigning the same port again does nothing.
                if (value != _Port)
                {
                    // Deactivating while the old port is still set removes its handlers from that
                    // port; the PortOpenClose subscription then moves, and the saved flag is
                    // reapplied against the new port.
                    bool tmpActive = _Active;
                    Active = false;
                    if (_Port != null) _Port.PortOpenClose -= new PortOpenCloseEventHandler(StatusLight_PortOpenClose);
                    _Port = value;
                    if (_Port != null) _Port.PortOpenClose += new PortOpenCloseEventHandler(StatusLight_PortOpenClose);
                    Active = tmpActive;
                }
            }
        }
        [DefaultValue(StatusLightType.None)]
        public StatusLightType StatusLightType
        {
            get { return _StatusLightType; }
            set
            {
                if (value != _StatusLightType)
                {
                    // Deactivating first unhooks the handlers of the old type; reapplying the saved
                    // flag then hooks those of the new type.
                    bool tmpActive = _Active;
                    Active = false;
                    _StatusLightType = value;
                    Active = tmpActive;
                    // Refreshes the light from the current line state. RX, TX, Break, Error and
                    // Ring have no steady state and keep their previous Lit value.
                    if (_Active && _Port is ComPort)
                    {
                        if (!((ComPort)_Port).Open) Lit = false;
                        switch (_StatusLightType)
                        {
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
                        }
                    }
                    // Reassigning AutoText runs SetText, so the caption takes the new type's name.
                    AutoText = _AutoText;
                }
            }
        }
        [DefaultValue("")]
        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value; }
        }
        public Color LitColor
        {
            get { return _LitColor; }
            set
            {
                if (value != _LitColor)
                {
                    _LitColor = value;
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// Windows Forms designer convention: LitColor is serialized only when it differs from its
        /// initial Red.
        /// </summary>
        protected bool ShouldSerializeLitColor() { return _LitColor != System.Drawing.Color.Red; }
        public Color UnlitColor
        {
            get { return _UnlitColor; }
            set
            {
                if (value != _UnlitColor)
                {
                    _UnlitColor = value;
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// Same rule for UnlitColor against its initial Green.
        /// </summary>
        protected bool ShouldSerializeUnlitColor() { return _UnlitColor != System.Drawing.Color.Green; }
        [DefaultValue(null)]
        public Image LitImage
        {
            get { return _LitImage; }
            set
            {
                _LitImage = value;
                Invalidate();
            }
        }
        [DefaultValue(null)]
        public Image UnlitImage
        {
            get { return _UnlitImage; }
            set
            {
                _UnlitImage = value;
                Invalidate();
            }
        }
        [DefaultValue(10)]
        public int LitTimeout
        {
            get { return _LitTimeout; }
            set
            {
                // No range check; the value goes straight to Timer.Change, which reads it as
                // milliseconds.
                if (value != _LitTimeout) _LitTimeout = value;
            }
        }
        public Size LEDSize
        {
            get { return _LedSize; }
            set
            {
                if (value != _LedSize)
                {
                    _LedSize = value;
                    Invalidate();
                }
            }
        }
        [DefaultValue(true)]
        public bool ResizeImage
        {
            get { return _ResizeImage; }
            set
            {
                if (value != _ResizeImage)
                {
                    _ResizeImage = value;
                    Invalidate();
                }
            }
        }
        public bool AutoText
        {
            get { return _AutoText; }
            // Either value rewrites Text from the current type through SetText.
            set
            {
                _AutoText = value;
                SetText();
            }
        }

        /// <summary>
        /// Break follows the break flag of each line-error event. Error lights on any line error,
        /// and within this class only a port close turns it back off.
        /// </summary>
        private void StatusLight_LineError(object sender, LineErrorEventArgs e)
        {
            if (_StatusLightType == StatusLightType.Break) InvokeLit(e.Break);
            else if (_StatusLightType == StatusLightType.Error) InvokeLit(true);
        }
        /// <summary>
        /// All modem-line types share ModemStatusChange; the switch reads the bit for the current
        /// type, for example Dtr for DTR, and ignores the rest.
        /// </summary>
        private void StatusLight_ModemStatusChange(object sender, ModemStatusEventArgs e)
        {
            switch (_StatusLightType)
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
        private void StatusLight_DataSending(object sender, EventArgs e)
        {
            // TX lights as soon as sending starts and stays lit while data goes out.
            if (_StatusLightType == StatusLightType.TX) InvokeLit(true);
        }
        private void StatusLight_OutputBufferEmpty(object sender, EventArgs e)
        {
            // Once the output buffer drains, _Timer turns the light off LitTimeout milliseconds
            // later through RxTimerCallback.
            if (_StatusLightType == StatusLightType.TX)
                _Timer.Change(_LitTimeout, Timeout.Infinite);
        }
        private void StatusLight_DataAvail(object sender, DataAvailEventArgs e)
        {
            // Each arrival relights RX and pushes the timer's due time forward. With LitTimeout 10
            // and data every 5 ms, the light stays on until data stops for 10 ms.
            if (_StatusLightType == StatusLightType.RX)
            {
                InvokeLit(true);
                _Timer.Change(_LitTimeout, Timeout.Infinite);
            }
        }
        private void StatusLight_TimerExpired(object sender, TimerExpiredEventArgs e)
        {
            // Only an expiry for _RxTimerHandle darkens RX; expiries of other timers on the same
            // port are ignored.
            if ((e.Handle == _RxTimerHandle) && (_StatusLightType == StatusLightType.RX)) InvokeLit(false);
        }
        private void SetLitTrueHandler() { Lit = true; }
        private void SetLitFalseHandler() { Lit = false; }
        /// <summary>
        /// Invoke blocks the port thread until the UI thread has set Lit. When no invoke is
        /// required, such as before the handle exists, Lit is set directly.
        /// </summary>
        private void InvokeLit(bool lit)
        {
            if (!InvokeRequired)
            {
                Lit = lit;
                return;
            }
            if (lit) Invoke(new SetLitTrueDelegate(SetLitTrueHandler));
            else Invoke(new SetLitFalseDelegate(SetLitFalseHandler));
        }
        /// <summary>
        /// Runs on a thread-pool thread when _Timer fires, so it goes through InvokeLit.
        /// </summary>
        private void RxTimerCallback(Object state)
        {
            InvokeLit(false);
        }
		#endregion

        #region Port Event Methods
        /// <summary>
        /// While active, opening the port attaches the handlers and closing it detaches them and
        /// darkens the light. A WinsockPort with DCD lights for as long as the port is open.
        /// </summary>
        private void StatusLight_PortOpenClose(object sender, PortOpenCloseEventArgs e)
        {
            if (_Active)
            {
                if (e.Open) AddToDelegateChain();
                else RemoveFromDelegateChain();
                if (_Port.GetType() == typeof(WinsockPort) && _StatusLightType == StatusLightType.DCD) InvokeLit(e.Open);
                if (!e.Open) InvokeLit(false);
            }
        }
        /// <summary>
        /// The steady-state lines CTS, DCD, DSR, DTR and RTS are read once so the light is correct
        /// at once, and then followed through events. Break, Error and Ring only subscribe and keep
        /// their current Lit. The casts to ComPort depend on the Active setter refusing serial-only
        /// types on a WinsockPort.
        /// </summary>
        private void AddToDelegateChain()
        {
            // A second call, such as a port open after Active has already hooked the handlers,
            // adds nothing.
            if (_AddedToDelegateChain) return;
            _Port.Log.AddDebugEntry(DebugLogType.StatusLight, DebugLogSubType.Start, _StatusLightType.ToString());
            switch (_StatusLightType)
            {
                case StatusLightType.Break:
                    ((ComPort)_Port).LineError += new LineErrorEventHandler(StatusLight_LineError);
                    break;
                case StatusLightType.CTS:
                    InvokeLit(((ComPort)_Port).Cts);
                    ((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
                    break;
                case StatusLightType.DCD:
                    if (_Port is ComPort)
                    {
                        InvokeLit(((ComPort)_Port).Dcd);
                        ((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
                    }
                    else InvokeLit(((WinsockPort)_Port).Connected);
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
                case StatusLightType.Ring:
                    ((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
                    break;
                case StatusLightType.RTS:
                    InvokeLit(((ComPort)_Port).Rts);
                    ((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
                    break;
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
        /// <summary>
        /// Picks the handlers to remove by the current _StatusLightType, so it must run before that
        /// field changes, or the old type's handlers stay attached.
        /// </summary>
        private void RemoveFromDelegateChain()
        {
            if (!_AddedToDelegateChain) return;
            // With no port there is nothing to detach from, so only the flag is reset.
            if (_Port == null)
            {
                _AddedToDelegateChain = false;
                return;
            }
            _Port.Log.AddDebugEntry(DebugLogType.StatusLight, DebugLogSubType.Remove, _StatusLightType.ToString());
            switch (_StatusLightType)
            {
                case StatusLightType.Break:
                    ((ComPort)_Port).LineError -= new LineErrorEventHandler(StatusLight_LineError);
                    break;
                case StatusLightType.CTS:
                    ((ComPort)_Port).ModemStatusChange -= new ModemStatusEventHandler(StatusLight_ModemStatusChange);
                    break;
                case StatusLightType.DCD:
                    if (_Port is ComPort) ((ComPort)_Port).ModemStatusChange -= new ModemStatusEventHandler(StatusLight_ModemStatusChange);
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
                    // The RX timer handle is released before the RX handlers are detached.
                    if (_RxTimerHandle > 0) _Port.Timers.Remove(_RxTimerHandle);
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
        private void SetText()
        {
            // The caption is the enum name, such as "CTS".
            Text = _StatusLightType.ToString();
            Invalidate();
        }
        #endregion

        #region Painting
        protected void DrawText(Graphics g)
		{
			// The caption starts just right of the indicator. With LEDSize 14×16 and no image it
			// starts at x = 16. With a resized image on a control 20 high it starts at x = 22,
			// because that image fills a Height-by-Height square. An image drawn at its own size
			// uses its width plus 2.
			int LitWidth = _LedSize.Width + 2;

			if(Lit && _LitImage != null) LitWidth = _ResizeImage ? Height + 2 : _LitImage.Width + 2;
			if(!Lit && _UnlitImage != null) LitWidth = _ResizeImage ? Height + 2 : _UnlitImage.Width + 2;

			RectangleF rF = new RectangleF(LitWidth, 0, Width, Height);
			g.DrawString(Text, Font, new SolidBrush(ForeColor), rF);
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
 
			// A square of side Height at the origin, the target for resized images; the ellipse
			// branches replace it with LEDSize.
			Rectangle r = new Rectangle(0, 0, Height, Height);
			if(Lit) 
			{
				if(_LitImage != null) 
				{
					if(_ResizeImage) 
					{
						e.Graphics.DrawImage(_LitImage, r, new Rectangle(0, 0, _LitImage.Width, _LitImage.Height), GraphicsUnit.Pixel);
					}
					else 
					{
						// Drawn unscaled from the top-left corner, so a large image can overlap
						// the caption area.
						e.Graphics.DrawImage(_LitImage, 0, 0);
					}
				}
				else 
				{
					Pen p = new Pen(Color.Black);
					r = new Rectangle(0, 0, _LedSize.Width, _LedSize.Height);
					// Outline, then fill, both in the LEDSize rectangle at the top-left corner.
					e.Graphics.DrawEllipse(p, r);
					e.Graphics.FillEllipse(new SolidBrush(_LitColor), r);
				}
			}
			else 
			{
				if(_UnlitImage != null) 
				{
					if(_ResizeImage) 
					{
						e.Graphics.DrawImage(_UnlitImage, r, new Rectangle(0, 0, _UnlitImage.Width, _UnlitImage.Height), GraphicsUnit.Pixel);
					}
					else 
					{
						e.Graphics.DrawImage(_UnlitImage, 0, 0);
					}
				}
				else 
				{
					Pen p = new Pen(Color.Black);
					r = new Rectangle(0, 0, _LedSize.Width, _LedSize.Height);
					e.Graphics.DrawEllipse(p, r);
					e.Graphics.FillEllipse(new SolidBrush(_UnlitColor), r);
				}
			}
			// The caption is drawn after the indicator, placed by DrawText to its right.
			DrawText(e.Graphics);
		}
		#endregion
	}
}
