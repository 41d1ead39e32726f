/*
 * A Windows Forms indicator that draws an LED, either an ellipse or a user image, with a caption.
 * It switches on and off to follow a chosen line or traffic condition on an attached port. Port
 * and StatusLightType pick what is watched. Active attaches handlers to the port's events through
 * AddToDelegateChain and detaches them through RemoveFromDelegateChain, and _AddedToDelegateChain
 * makes each of those take effect once. Port events may arrive off the UI thread, so they reach
 * Lit through InvokeLit. For RX and TX, a one-shot threading timer turns the light off LitTimeout
 * milliseconds after activity stops.
 */
using System;
using System.ComponentModel;
using System.Drawing;

namespace DraraTix.TransPort
{
    [Serializable]
    [ToolboxItem(true)]
    [DefaultEvent("Click")]
    [ToolboxBitmap(typeof(StatusLight))]
    public class StatusLight : TransPortBaseControl
    {
        private Container components;
        /// <summary>
        /// Requested monitoring state. It can be true while no handlers are attached, for example
        /// when no port is set yet or the port is closed.
        /// </summary>
        private bool _Active;
        private IPort _Port;
        private bool _Lit;
        private StatusLightType _StatusLightType;
        private Color _LitColor;
        private Color _UnlitColor;
        private int _LitTimeout;
        private Image _LitImage;
        private Image _UnlitImage;
        private Size _LedSize;
        private bool _ResizeImage;
        private bool _AutoText;
        /// <summary>
        /// Guards against double subscription. It is set only after AddToDelegateChain has
        /// subscribed and cleared by RemoveFromDelegateChain, so repeated calls to either are
        /// harmless.
        /// </summary>
        private bool _AddedToDelegateChain;
        /// <summary>
        /// Handle of a timer in the port's Timers collection. 0 means none is held.
        /// StatusLight_TimerExpired ignores every other handle.
        /// </summary>
        private int _RxTimerHandle;
        /// <summary>
        /// One-shot off-timer for RX and TX. Its callback runs on a thread-pool thread and clears
        /// Lit through InvokeLit.
        /// </summary>
        private System.Threading.Timer _Timer;
        private System.Threading.TimerCallback rxTimerDelegate;

        private void InitFields()
        {
            rxTimerDelegate = new System.Threading.TimerCallback(RxTimerCallback);
            // Infinite due time and period leave the timer disarmed. Only Change with LitTimeout
            // arms it, and the Infinite period makes it fire once.
            _Timer = new System.Threading.Timer(rxTimerDelegate, null,
                System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The port handlers come off before the timer is disposed, so later port events no
                // longer reach this control.
                RemoveFromDelegateChain();
                if (_Timer != null)
                {
                    _Timer.Dispose();
                }
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }

        [Category("Behavior")]
        [Description("Determines whether this StatusLight monitors the port status or not.")]
        [DefaultValue(false)]
        public bool Active
        {
            get { return _Active; }
            // An unchanged value returns at once, so handlers are never attached twice from here.
            // With no port only the flag is stored, and the Port setter later replays it through
            // this setter to attach. A WinsockPort supports only DCD, RX, TX and None. For
            // example, CTS on a WinsockPort leaves Active false even when true is assigned.
            set
            {
                if (value == _Active)
                {
                    return;
                }
                if (_Port == null)
                {
                    _Active = value;
                    return;
                }
                if (_Port is WinsockPort
                    && _StatusLightType != StatusLightType.DCD
                    && _StatusLightType != StatusLightType.RX
                    && _StatusLightType != StatusLightType.TX
                    && _StatusLightType != StatusLightType.None)
                {
                    _Active = false;
                    return;
                }
                _Active = value;
                if (_Active)
                {
                    AddToDelegateChain();
                }
                else
                {
                    RemoveFromDelegateChain();
                }
            }
        }

        [Category("Appearance")]
        [Description("Determines whether the StatusLight is lit or not.")]
        [DefaultValue(false)]
        public bool Lit
        {
            get { return _Lit; }
            // From a non-UI thread the call goes through InvokeLit, which re-enters this setter on
            // the UI thread. LitChanged fires only on a real change and always on the UI thread.
            set
            {
                if (_Lit != value)
                {
                    if (InvokeRequired)
                    {
                        InvokeLit(value);
                        return;
                    }
                    _Lit = value;
                    if (LitChanged != null)
                    {
                        LitChanged(this, EventArgs.Empty);
                    }
                }
                // Invalidate and Update run even when the value did not change, so every
                // assignment forces an immediate synchronous repaint.
                Invalidate();
                Update();
            }
        }

        [Category("StatusLight")]
        [DefaultValue(null)]
        [Description("Gets or sets the serial communications port used by the StatusLight.")]
        public IPort Port
        {
            get { return _Port; }
            set
            {
                if (value == _Port)
                {
                    return;
                }
                // Active is dropped before _Port changes because RemoveFromDelegateChain detaches
                // from whatever _Port currently holds. Restoring wasActive then attaches to the
                // new port, or only stores the flag when it is null.
                bool wasActive = _Active;
                Active = false;
                if (_Port != null)
                {
                    // PortOpenClose is subscribed whenever a port is set, independent of Active.
                    // StatusLight_PortOpenClose itself checks Active.
                    _Port.PortOpenClose -= new PortOpenCloseEventHandler(StatusLight_PortOpenClose);
                }
                _Port = value;
                if (_Port != null)
                {
                    _Port.PortOpenClose += new PortOpenCloseEventHandler(StatusLight_PortOpenClose);
                }
                Active = wasActive;
            }
        }

        [Category("StatusLight")]
        [Description("Determines the status that this StatusLight will display.")]
        [DefaultValue(StatusLightType.None)]
        public StatusLightType StatusLightType
        {
            get { return _StatusLightType; }
            set
            {
                if (value == _StatusLightType)
                {
                    return;
                }
                // Active is turned off and then restored, so the handlers for the previous type
                // come off and the ones for the new type are attached.
                bool wasActive = _Active;
                Active = false;
                _StatusLightType = value;
                Active = wasActive;
                // Syncs the light to the ComPort's current line state. A closed port clears Lit
                // first, but the switch then overwrites it for CTS, DCD, DSR, DTR and RTS, so only
                // the other types stay cleared.
                ComPort comPort = _Port as ComPort;
                if (_Active && comPort != null)
                {
                    if (!comPort.Open)
                    {
                        Lit = false;
                    }
                    switch (_StatusLightType)
                    {
                        case StatusLightType.CTS:
                            Lit = comPort.Cts;
                            break;
                        case StatusLightType.DCD:
                            Lit = comPort.Dcd;
                            break;
                        case StatusLightType.DSR:
                            Lit = comPort.Dsr;
                            break;
                        case StatusLightType.DTR:
                            Lit = comPort.Dtr;
                            break;
                        case StatusLightType.RTS:
                            Lit = comPort.Rts;
                            break;
                    }
                }
                // The AutoText setter always calls SetText, so reassigning it refreshes an
                // automatic caption to the new type name.
                AutoText = _AutoText;
            }
        }

        [DefaultValue("")]
        [Category("Appearance")]
        [Description("The text associated with this control.")]
        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value; }
        }

        [Description("Determines the color of the default LED display when the underlying status is high.")]
        [Category("Appearance")]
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
        /// Windows Forms designer serialization hook. LitColor is written out only when it differs
        /// from red, which takes the place of a DefaultValue attribute.
        /// </summary>
        protected bool ShouldSerializeLitColor()
        {
            return _LitColor != Color.Red;
        }

        [Category("Appearance")]
        [Description("Determines the color of the default LED display when the underlying status is low.")]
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
        /// Same designer hook as ShouldSerializeLitColor, with green as the unserialized value.
        /// </summary>
        protected bool ShouldSerializeUnlitColor()
        {
            return _UnlitColor != Color.Green;
        }

        [Category("Appearance")]
        [Description("Determines the image to display when the underlying status is high.")]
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

        [Description("Determines the image to display when the underlying status is low.")]
        [Category("Appearance")]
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
        [Description("Indicates the number of milliseconds that the Lit property remains true when used to monitor RX and TX status.")]
        [Category("StatusLight")]
        public int LitTimeout
        {
            get { return _LitTimeout; }
            set
            {
                // The value is read only when the timer is armed, so a change affects the next
                // arming and not one already pending.
                if (value != _LitTimeout)
                {
                    _LitTimeout = value;
                }
            }
        }

        protected override Size DefaultSize
        {
            // Size takes width first, so the default control is 15 pixels wide and 100 high.
            get { return new Size(15, 100); }
        }

        [Description("Determines the size of the default LED used.")]
        [Category("Appearance")]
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

        [Category("Appearance")]
        [Description("Gets or sets the serial communications port used by the StatusLight.")]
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

        [Description("Determines whether the Text property will be automatically set according to the monitored type.")]
        public bool AutoText
        {
            get { return _AutoText; }
            set
            {
                // No change check, so every assignment reruns SetText. Setting false leaves the
                // current Text as it is.
                _AutoText = value;
                SetText();
            }
        }

        [Description("Occurs when the StatusLight.Lit property changes.")]
        public event EventHandler LitChanged;

        private void StatusLight_LineError(object sender, LineErrorEventArgs e)
        {
            // Break follows the break flag in each line-error report. Error only ever turns the
            // light on here; the close branch of StatusLight_PortOpenClose turns it off.
            if (_StatusLightType == StatusLightType.Break)
            {
                InvokeLit(e.Break);
            }
            else if (_StatusLightType == StatusLightType.Error)
            {
                InvokeLit(true);
            }
        }

        private void StatusLight_ModemStatusChange(object sender, ModemStatusEventArgs e)
        {
            // Each line type reads its matching flag from the reported modem status. Types without
            // a case ignore the event.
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
            // TX turns on when sending starts. StatusLight_OutputBufferEmpty schedules the
            // turn-off, so the light stays on until the buffer drains plus LitTimeout.
            if (_StatusLightType == StatusLightType.TX)
            {
                InvokeLit(true);
            }
        }

        private void StatusLight_OutputBufferEmpty(object sender, EventArgs e)
        {
            if (_StatusLightType == StatusLightType.TX)
            {
                // Arms the one-shot timer. With LitTimeout 10, RxTimerCallback clears the light
                // about 10 ms after the buffer empties.
                _Timer.Change(_LitTimeout, System.Threading.Timeout.Infinite);
            }
        }

        private void StatusLight_DataAvail(object sender, DataAvailEventArgs e)
        {
            // Each arrival relights and re-arms, and Change pushes the due time back each time.
            // Steady data keeps the light on, and it goes out LitTimeout ms after the last
            // arrival.
            if (_StatusLightType == StatusLightType.RX)
            {
                InvokeLit(true);
                _Timer.Change(_LitTimeout, System.Threading.Timeout.Infinite);
            }
        }

        private void StatusLight_TimerExpired(object sender, TimerExpiredEventArgs e)
        {
            // Acts only for the RX type and only for the timer handle this control holds.
            if (e.Handle == _RxTimerHandle && _StatusLightType == StatusLightType.RX)
            {
                InvokeLit(false);
            }
        }

        /// <summary>
        /// Parameterless targets for Invoke, so no argument array is needed to pass the value.
        /// </summary>
        private void SetLitTrueHandler()
        {
            Lit = true;
        }

        private void SetLitFalseHandler()
        {
            Lit = false;
        }

        /// <summary>
        /// Invoke blocks the calling port thread until the UI thread runs the setter. When no
        /// invoke is required, such as before the handle exists, Lit is set directly.
        /// </summary>
        private void InvokeLit(bool lit)
        {
            if (!InvokeRequired)
            {
                Lit = lit;
                return;
            }
            if (lit)
            {
                Invoke(new SetLitTrueDelegate(SetLitTrueHandler));
            }
            else
            {
                Invoke(new SetLitFalseDelegate(SetLitFalseHandler));
            }
        }

        /// <summary>
        /// Serves both RX and TX, since both arm the same _Timer.
        /// </summary>
        private void RxTimerCallback(object state)
        {
            InvokeLit(false);
        }

        private void StatusLight_PortOpenClose(object sender, PortOpenCloseEventArgs e)
        {
            // Port open and close events are ignored unless monitoring was requested.
            if (!_Active)
            {
                return;
            }
            // Opening attaches the handlers, and for line types this also reads the current state.
            // Closing detaches them.
            if (e.Open)
            {
                AddToDelegateChain();
            }
            else
            {
                RemoveFromDelegateChain();
            }
            // An exact type check. On a WinsockPort, DCD mirrors whether the port is open.
            if (_Port.GetType() == typeof(WinsockPort) && _StatusLightType == StatusLightType.DCD)
            {
                InvokeLit(e.Open);
            }
            if (!e.Open)
            {
                // Every monitored type goes dark on close, which also resets a latched Error or a
                // pending RX or TX light.
                InvokeLit(false);
            }
        }

        private void AddToDelegateChain()
        {
            // Already attached, so nothing is subscribed a second time.
            if (_AddedToDelegateChain)
            {
                return;
            }
            ((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.StatusLight, DebugLogSubType.Start,
                _StatusLightType.ToString(), new object[0]);
            // Only DCD handles a port that is not a ComPort. The Active setter turns Active off
            // for a WinsockPort with the other line types, so this method is not called for them
            // there.
            ComPort comPort = _Port as ComPort;
            switch (_StatusLightType)
            {
                case StatusLightType.Break:
                    comPort.LineError += new LineErrorEventHandler(StatusLight_LineError);
                    break;
                case StatusLightType.CTS:
                    // The current state is read before subscribing, so the light is correct before
                    // the first change event. Ring and the line-error types start from whatever
                    // Lit already holds.
                    InvokeLit(comPort.Cts);
                    comPort.ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
                    break;
                case StatusLightType.DCD:
                    if (comPort != null)
                    {
                        InvokeLit(comPort.Dcd);
                        comPort.ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
                    }
                    else
                    {
                        InvokeLit(((WinsockPort)_Port).Connected);
                    }
                    break;
                case StatusLightType.DSR:
                    InvokeLit(comPort.Dsr);
                    comPort.ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
                    break;
                case StatusLightType.DTR:
                    InvokeLit(comPort.Dtr);
                    comPort.ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
                    break;
                case StatusLightType.Error:
                    comPort.LineError += new LineErrorEventHandler(StatusLight_LineError);
                    break;
                case StatusLightType.Ring:
                    comPort.ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
                    break;
                case StatusLightType.RTS:
                    InvokeLit(comPort.Rts);
                    comPort.ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
                    break;
                case StatusLightType.RX:
                    _Port.DataAvail += new DataAvailEventHandler(StatusLight_DataAvail);
                    _Port.TimerExpired += new TimerExpiredEventHandler(StatusLight_TimerExpired);
                    break;
                case StatusLightType.TX:
                    _Port.DataSending += new DataSendingEventHandler(StatusLight_DataSending);
                    _Port.OutputBufferEmpty += new OutputBufferEmptyEventHandler(StatusLight_OutputBufferEmpty);
                    break;
            }
            // Set only after subscribing. None subscribes nothing but still counts as attached.
            _AddedToDelegateChain = true;
        }

        private void RemoveFromDelegateChain()
        {
            if (!_AddedToDelegateChain)
            {
                return;
            }
            // With no port there is nothing to unsubscribe from, so only the flag is cleared.
            if (_Port == null)
            {
                _AddedToDelegateChain = false;
                return;
            }
            ((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.StatusLight, DebugLogSubType.Remove,
                _StatusLightType.ToString(), new object[0]);
            ComPort comPort = _Port as ComPort;
            switch (_StatusLightType)
            {
                // Break and Error share one LineError handler, so a single removal covers both.
                case StatusLightType.Break:
                case StatusLightType.Error:
                    comPort.LineError -= new LineErrorEventHandler(StatusLight_LineError);
                    break;
                case StatusLightType.DCD:
                    if (comPort != null)
                    {
                        comPort.ModemStatusChange -= new ModemStatusEventHandler(StatusLight_ModemStatusChange);
                    }
                    break;
                case StatusLightType.CTS:
                case StatusLightType.DSR:
                case StatusLightType.DTR:
                case StatusLightType.Ring:
                case StatusLightType.RTS:
                    comPort.ModemStatusChange -= new ModemStatusEventHandler(StatusLight_ModemStatusChange);
                    break;
                case StatusLightType.RX:
                    // A positive handle is removed from the port's timer list before the handle is
                    // reset to 0.
                    if (_RxTimerHandle > 0)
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
            }
            _AddedToDelegateChain = false;
        }

        private void SetText()
        {
            // Text is only overwritten when AutoText is on, but the control repaints either way.
            if (_AutoText)
            {
                Text = _StatusLightType.ToString();
            }
            Invalidate();
        }

        protected void DrawText(Graphics g)
        {
            // The caption starts 2 pixels right of whatever is drawn. For example, an LED 12 wide
            // gives left 14. An image under ResizeImage is drawn into a Height-sized square, so a
            // 15-high control gives 17. At most one of the two image checks matches because they
            // test opposite Lit states.
            int left = _LedSize.Width + 2;
            if (Lit && _LitImage != null)
            {
                left = _ResizeImage ? Height + 2 : _LitImage.Width + 2;
            }
            if (!Lit && _UnlitImage != null)
            {
                left = _ResizeImage ? Height + 2 : _UnlitImage.Width + 2;
            }
            RectangleF textBounds = new RectangleF(left, 0f, Width, Height);
            g.DrawString(Text, Font, new SolidBrush(ForeColor), textBounds);
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            // A square as tall as the control, anchored at the top-left corner, used as the target
            // for a resized image.
            Rectangle bounds = Rectangle.FromLTRB(0, 0, Height, Height);
            Image image = Lit ? _LitImage : _UnlitImage;
            if (image != null)
            {
                if (_ResizeImage)
                {
                    // Scales the whole source image into the square.
                    e.Graphics.DrawImage(image, bounds,
                        Rectangle.FromLTRB(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
                }
                else
                {
                    // Otherwise the image is drawn at its natural size at the top-left corner.
                    e.Graphics.DrawImage(image, 0, 0);
                }
            }
            else
            {
                Pen outline = new Pen(Color.Black);
                // With no image for the current state, an ellipse of LEDSize is drawn. The outline
                // is drawn first and the fill in LitColor or UnlitColor after it.
                bounds = Rectangle.FromLTRB(0, 0, _LedSize.Width, _LedSize.Height);
                e.Graphics.DrawEllipse(outline, bounds);
                e.Graphics.FillEllipse(new SolidBrush(Lit ? _LitColor : _UnlitColor), bounds);
            }
            DrawText(e.Graphics);
        }

        private delegate void SetLitFalseDelegate();
        private delegate void SetLitTrueDelegate();
    }
}
