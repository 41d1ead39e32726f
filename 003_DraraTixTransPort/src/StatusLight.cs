using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DraraTix.TransPort
{
  /// <summary>
  /// Displays the status of a communications port.
  /// </summary>
  /// <remarks>
  /// Mark this control as Active to specify that it monitors a port and displays the results. 
  /// The StatusLightType property specifies which status the control displays.
  /// 
  /// Since communications equipment spends just microseconds in the hardware states defined 
  /// by the control lines, the StatusLight control displays a short pulse for the RX and TX 
  /// states, instead of toggling it on and off based on a specific state.  This gives the 
  /// visual appearance that a Port object derives from Rs232Port behaves in a similar manner.  
  /// For example, when the RX line is in the high impedance (antimark) state, the 
  /// Port.CarrierDetect property will return true, and the control displays in the 
  /// "on" state.  However, when the RX line is returning to a mark state in response to 
  /// a '0' being received, the Port.CarrierDetect property returns false, but the control will 
  /// continue to display in the "on" state for the duration of time necessary to indicate 
  /// movement indicative of possible communications activity - about 10 microseconds.
  /// 
  /// You may implement several variations of display for the monitored line condition: 
  /// using the LitImage and UnlitImage properties, the LitColor and UnlitColor proprties 
  /// to change the default LED color, or using a custom draw algorithm.  A custom 
  /// drawing algorithm may be implemented by deriving a class from this StatusLight class, and 
  /// overriding some of the default behaviors, for example, the OnPaint method.
  /// 
  /// A status light control may be used in a stand-alone manner in a host application.  
  /// A stand-along status light that does not monitor a port in a continuous manner may be 
  /// used by explicitly setting the Lit property where necessary: to indicate an RX or TX status, 
  /// for example.
  /// </remarks>
  public partial class StatusLight : TransPortBaseControl
  {
    #region Public Properties
    /// <summary>
    /// Determines whether this StatusLight monitors the port status or not.
    /// </summary>
    /// <value>
    /// <b>true</b> indicates that this StatusLight control monitors the port; otherwise <b>false</b>.  
    /// <b>false</b> is the default value.
    /// </value>
    [Category("Behavior"), DefaultValue(false), Description("Determines whether this StatusLight monitors the port status or not.")]
    public new bool Active
    {
      // While no port is attached, the flag is only stored. The Port setter applies it again
      // later, and that is when handlers are attached.
      get { return _Active; }
      set
      {
        if (value != _Active)
        {
          //Ensure port object exists
          if (_Port == null)
          {
            _Active = value;
            return;
          }
          // A WinsockPort has no modem or line-status signals. Only DCD (connection state), RX, TX
          // and None can be monitored on it; any other type leaves the control inactive.
          if (_Port is WinsockPort)
          {
            //Ensure proper type for Winsock
            if (!(
              _StatusLightType == StatusLightType.DCD ||
              _StatusLightType == StatusLightType.RX ||
              _StatusLightType == StatusLightType.TX ||
              _StatusLightType == StatusLightType.None))
            {
              //Invalid status line for port - no line status for ethernet
              _Active = false;
              return;
            }
          }

          //Store new value
          _Active = value;
          // The _AddedToDelegateChain guard inside these calls keeps handlers from being attached
          // twice or removed twice.
          if (_Active)
            //Signal port objects to send us events
            AddToDelegateChain();
          else
            RemoveFromDelegateChain();
        }
      }
    }

    /// <summary>
    /// Determines whether the StatusLight is lit or not.
    /// </summary>
    /// <value>
    /// <b>true</b> indicates that the StatusLight is lit; <b>false</b> indicates that the StatusLight is unlit.
    /// Default value is <b>false</b>.
    /// </value>
    /// <remarks>
    /// Check the LitChanged event.  When control is used as an embedded monitor it will fire off 
    /// change events on the main thread.
    /// </remarks>
    [Category("Appearance"), DefaultValue(false), Description("Determines whether the StatusLight is lit or not.")]
    public bool Lit
    {
      get { return _Lit; }
      set
      {
        if (_Lit != value)
        {
          // Port events arrive on port threads. The value is marshalled to the UI thread so that
          // _Lit, LitChanged and painting are always handled there.
          if (InvokeRequired)
          {
            InvokeLit(value);
            return;
          }
          else
          {
            _Lit = value;
            if (LitChanged != null)
              LitChanged(this, EventArgs.Empty);
          }
        }
        //Force redraw
        Invalidate();
        Update();
      }
    }

    /// <summary>
    /// Gets or sets a reference to the IPort implementation used by this StatusLight.
    /// </summary>
    [Category("StatusLight"), DefaultValue((string)null), Description("Gets or sets the serial communications port used by the StatusLight.")]
    public IPort Port
    {
      get { return _Port; }
      set
      {
        if (value != _Port)
        {
          // Deactivating first unhooks the handlers from the old port. Restoring the saved flag
          // afterwards hooks them onto the new port. The type checks in Active then run against
          // the new port.
          bool a = _Active;
          this.Active = false;

          //Store reference
          if (_Port != null)
          {
            // A handler left subscribed here would keep this control reachable from the old port
            // and keep driving it.
            _Port.PortOpenClose -= new PortOpenCloseEventHandler(StatusLight_PortOpenClose);
          }

          _Port = value;
          if (_Port != null)
            _Port.PortOpenClose += new PortOpenCloseEventHandler(StatusLight_PortOpenClose);

          this.Active = a;
        }
      }
    }
    /// <summary>
    /// Determines the status that this StatusLight will display.
    /// </summary>
    [DefaultValue(StatusLightType.None), Description("Determines the status that this StatusLight will display."), Category("StatusLight")]
    public StatusLightType StatusLightType
    {
      get { return _StatusLightType; }
      set
      {
        if (value != _StatusLightType)
        {
          // Handlers are detached under the old type and attached again under the new one.
          bool a = _Active;
          this.Active = false;

          //Store new type
          _StatusLightType = value;

          this.Active = a;

          // Only a ComPort is read here. The light is seeded from the current line state so it
          // does not wait for the next change event.
          if (_Active && _Port is ComPort)
          {
            //Force refresh of port, not ready if port isn't open
            if (!((ComPort)_Port).Open)
              this.Lit = false;
            switch (_StatusLightType)
            {
              // Break, RX and TX have no level that can be read here; they change only through
              // events.
              case StatusLightType.Break:
                break;
              case StatusLightType.CTS:
                this.Lit = ((ComPort)_Port).Cts;
                break;
              case StatusLightType.DCD:
                this.Lit = ((ComPort)_Port).Dcd;
                break;
              case StatusLightType.DSR:
                this.Lit = ((ComPort)_Port).Dsr;
                break;
              case StatusLightType.DTR:
                this.Lit = ((ComPort)_Port).Dtr;
                break;
              case StatusLightType.RTS:
                this.Lit = ((ComPort)_Port).Rts;
                break;
              case StatusLightType.RX:
                break;
              case StatusLightType.TX:
                break;
            }
          }
          // Assigning AutoText back to itself runs SetText, which refreshes the caption for the
          // new type.
          this.AutoText = _AutoText;
        }
      }
    }

    /// <summary>
    /// The text associated with this control.
    /// </summary>
    /// <value>
    /// <b>null</b> if using auto text; otherwise <b>string</b>.  Default value is <b>null</b>.
    /// </value>
    /// <remarks>
    /// When using the control as a stand-alone host object, the Text
    /// property may be customized to use any desired text.  When using
    /// the control as an embedded control with a comm port, the contents 
    /// of this property are ignored, and are automatically adjusted to
    /// match the value of the StatusLightType property (for example: "TX", "RX", "DTR").
    /// You may override this by switching off the AutoText property.
    /// </remarks>
    [Category("Appearance"), DefaultValue(""), Description("The text associated with this control.")]
    public override string Text
    {
      get { return base.Text; }
      set { base.Text = value; }
    }
	
    /// <summary>
    /// Determines the color of the default LED display when the underlying status is high.
    /// </summary>
    /// <value>
    /// A <see cref="Color">color</see>; default value is <b>Color.Red</b>.
    /// </value>
    /// <remarks>
    /// You may use the control's design-time property window
    /// to display a color picker.
    /// </remarks>
    [Category("Appearance"), Description("Determines the color of the default LED display when the underlying status is high.")]
    public Color LitColor
    {
      get { return _LitColor; }
      set
      {
        if (value != _LitColor)
        {
          _LitColor = value;
          // Force redraw
          Invalidate();
        }
      }
    }

    /// <summary>
    /// Returns true if value of LitColor property is something other than the default.
    /// </summary>
    /// <returns></returns>
    /// <remarks>
    /// This function is necessary to workaround a Visual Studio limitation, namely,
    /// that VS 7.0 ignores the DefaultValue attribute on the LitColor property.
    /// (http://support.microsoft.com/default.aspx?scid=kb;EN-US;843207)
    /// This function is hooked up in the property sheet display logic in the
    /// StatusLight Designer.
    /// </remarks>
    protected bool ShouldSerializeLitColor()
    {
      // Designer serialization looks for a ShouldSerialize method by the property's name. Red is
      // treated as the default, so only other colours are written out.
      return (_LitColor != Color.Red);
    }

    /// <summary>
    /// Determines the color of the default LED display when the underlying status is low.
    /// </summary>
    /// <value>
    /// A <see cref="Color">color</see>; default value is <b>Color.Green</b>.
    /// </value>
    /// <remarks>
    /// You may use the control's design-time property window
    /// to display a color picker.
    /// </remarks>
    [Category("Appearance"), Description("Determines the color of the default LED display when the underlying status is low.")]
    public Color UnlitColor
    {
      get { return this._UnlitColor; }
      set
      {
        if (value != _UnlitColor)
        {
          _UnlitColor = value;
          // Force redraw
          Invalidate();
        }
      }
    }

    /// <summary>
    /// Returns true if value of UnlitColor property is something other than the default.
    /// </summary>
    /// <returns></returns>
    /// <remarks>
    /// This function is necessary to workaround a Visual Studio limitation, namely,
    /// that VS 7.0 ignores the DefaultValue attribute on the LitColor property.
    /// (http://support.microsoft.com/default.aspx?scid=kb;EN-US;843207)
    /// This function is hooked up in the property sheet display logic in the
    /// StatusLight Designer.
    /// </remarks>
    protected bool ShouldSerializeUnlitColor()
    {
      // Same pattern as LitColor. Green is treated as the default.
      return (_UnlitColor != Color.Green);
    }
	
    /// <summary>
    /// Determines the image to display when the underlying status is high.
    /// </summary>
    /// <value>
    /// A <see cref="Image">bitmap image</see>; default value is <b>null</b>.
    /// </value>
    /// <remarks>
    /// <para>If no image is specified, the underlying LED will be drawn.</para>
    /// <para>
    /// When using a LedSize that is smaller than the LitImage bitmap, 
    /// the underlying drawing code centers the image within the LED drawing region, 
    /// and the outside edges of the image are truncated. If the LedSize is larger
    /// than the LitImage bitmap, the image is centered within the underlying LED's
    /// drawing rectangle, and the edges of the image are surrounded by the LitColor.
    /// </para>
    /// </remarks>
    [Category("Appearance"), DefaultValue((string)null), Description("Determines the image to display when the underlying status is high.")]
    public Image LitImage
    {
      get { return _LitImage; }
      set
      {
        _LitImage = value;
        // Force redraw
        Invalidate();
      }
    }
	
    /// <summary>
    /// Determines the image to display when the underlying status is low.
    /// </summary>
    /// <value>
    /// A <see cref="Image">bitmap image</see>; default value is <b>null</b>.
    /// </value>
    /// <remarks>
    /// <para>If no image is specified, the underlying LED will be drawn.</para>
    /// <para>
    /// When using a LedSize that is smaller than the UnlitImage bitmap, 
    /// the underlying drawing code centers the image within the LED drawing region, 
    /// and the outside edges of the image are truncated. If the LedSize is larger
    /// than the UnlitImage bitmap, the image is centered within the underlying LED's
    /// drawing rectangle, and the edges of the image are surrounded by the UnlitColor.
    /// </para>
    /// </remarks>
    [Category("Appearance"), DefaultValue((string)null), Description("Determines the image to display when the underlying status is low.")]
    public Image UnlitImage
    {
      get { return _UnlitImage; }
      set
      {
        _UnlitImage = value;
        // Force redraw
        Invalidate();
      }
    }

    /// <summary>
    /// Indicates the number of milliseconds that the Lit property remains
    /// true when used to monitor RX and TX status.
    /// </summary>
    /// <value>
    /// An <b>integer</b> representing the number of milliseconds; default value is 10.
    /// </value>
    /// <remarks>
    /// This property is used when the StatusLightType property is set to StatusLightType.RX or 
    /// StatusLightType.TX.  The Port classes derived from Rs232Port continuously toggle the RD and 
    /// TX lines a a rate where we cannot visually track the change.  This is used to
    /// keep the StatusLight's Lit property high by using a timer internally to ensure that
    /// the pulse remains high for longer than a few microseconds.
    /// </remarks>
    [Category("StatusLight"), DefaultValue(10), Description("Indicates the number of milliseconds that the Lit property remains true when used to monitor RX and TX status.")]
    public int LitTimeout
    {
      get { return _LitTimeout; }
      set
      {
        if (value != _LitTimeout)
        {
          // The new value takes effect the next time the one-shot timer is started. A timer that
          // is already running keeps its current due time.
          _LitTimeout = value;
        }
      }
    }

    /// <summary>
    /// Default size of the control.
    /// </summary>
    protected override Size DefaultSize
    {
      // The default size is 15 pixels wide and 100 pixels high.
      get { return new Size(15, 100); }
    }
	
    /// <summary>
    /// Determines the size of the default LED used.
    /// </summary>
    /// <value>
    /// A <see cref="Size">Size</see>; default value is <b>(15, 15)</b>.
    /// </value>
    [Category("Appearance"), Description("Determines the size of the default LED used.")]
    public Size LEDSize
    {
      get { return _LedSize; }
      set { if (value != _LedSize) { _LedSize = value; Invalidate(); } }
    }

    /// <summary>
    /// Determines whether the lit and unlit images are scaled to the height of the control.
    /// </summary>
    [Category("Appearance"), DefaultValue(true), Description("Gets or sets the serial communications port used by the StatusLight.")]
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

    /// <summary>
    /// Determines whether the Text property will be automatically set according to the monitored type.
    /// </summary>
    [Description("Determines whether the Text property will be automatically set according to the monitored type.")]
    public bool AutoText
    {
      get { return _AutoText; }
      set
      {
        _AutoText = value;
        SetText();
      }
    }
	
    #endregion
		

    #region Public Events
		
    [Description("Occurs when the StatusLight.Lit property changes.")]
    public event EventHandler LitChanged;

    #endregion

    #region StatusLight delegate handlers
    private void StatusLight_LineError(object sender, LineErrorEventArgs e)
    {
      if (_StatusLightType == StatusLightType.Break)
      {
        // Break follows the reported state both ways. Error only ever lights here; nothing in this
        // handler turns it off.
        this.InvokeLit(e.Break);
      }
      else
        if (_StatusLightType == StatusLightType.Error)
      {
        this.InvokeLit(true);
      }
    }

    private void StatusLight_ModemStatusChange(object sender, ModemStatusEventArgs e)
    {
      switch (_StatusLightType)
      {
        case StatusLightType.CTS:
          this.InvokeLit(e.CurrentModemStatus.Cts);
          break;
        case StatusLightType.DCD:
          this.InvokeLit(e.CurrentModemStatus.Dcd);
          break;
        case StatusLightType.DSR:
          this.InvokeLit(e.CurrentModemStatus.Dsr);
          break;
        case StatusLightType.DTR:
          this.InvokeLit(e.CurrentModemStatus.Dtr);
          break;
        case StatusLightType.Ring:
          this.InvokeLit(e.CurrentModemStatus.Ring);
          break;
        case StatusLightType.RTS:
          this.InvokeLit(e.CurrentModemStatus.Rts);
          break;
      }
    }

    private void StatusLight_DataSending(object sender, EventArgs e)
    {
      if (_StatusLightType == StatusLightType.TX)
      {
        this.InvokeLit(true);
      }
    }
	
    private void StatusLight_OutputBufferEmpty(object sender, EventArgs e)
    {
      if (_StatusLightType == StatusLightType.TX)
      {
        // Sending lights TX and keeps it lit. Once the output buffer drains, a one-shot timer
        // starts (period -1 means no repeat). When it fires, RxTimerCallback clears the light
        // LitTimeout ms later.
        _Timer.Change(_LitTimeout, -1);
      }
    }
	
    private void StatusLight_DataAvail(object sender, DataAvailEventArgs e)
    {
      if (_StatusLightType == StatusLightType.RX)
      {
        // Each arrival re-arms the same one-shot timer, so the due time keeps moving out. With the
        // default of 10, RX stays lit until 10 ms after the last DataAvail.
        this.InvokeLit(true);
        _Timer.Change(_LitTimeout, -1);
      }
    }
    private void StatusLight_TimerExpired(object sender, TimerExpiredEventArgs e)
    {
      // Other timers on the port also raise TimerExpired. Only the expiry whose handle matches
      // _RxTimerHandle is acted on.
      if (e.Handle == _RxTimerHandle && _StatusLightType == StatusLightType.RX)
        this.InvokeLit(false);
    }
    
    private void SetLitTrueHandler()
    {
      this.Lit = true;
    }

    private void SetLitFalseHandler()
    {
      this.Lit = false;
    }
	
    /// <summary>
    /// Invoke is synchronous: the calling port thread blocks until the UI thread has set Lit. A
    /// dedicated delegate per value avoids passing an argument through Invoke.
    /// </summary>
    private void InvokeLit(bool lit)
    {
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
    /// Runs on a thread-pool thread, so it has to go through InvokeLit to reach the UI thread.
    /// </summary>
    private void RxTimerCallback(object state)
    {
      this.InvokeLit(false);
    }

    private void StatusLight_PortOpenClose(object sender, PortOpenCloseEventArgs e)
    {
      if (_Active)
      {
        // Handlers are detached while the port is closed and attached again when it reopens.
        // _Active itself is left as it is.
        if (e.Open)
          //Turn back on auto events
          AddToDelegateChain();
        else
          //Turn off monitoring
          RemoveFromDelegateChain();

        // For Winsock, DCD shows whether the port is open or connected.
        if (_Port.GetType() == typeof(WinsockPort))
        {
          if (_StatusLightType == StatusLightType.DCD)
            InvokeLit(e.Open);
        }
        //always go out immediately, regardless of other settings, near-instant
        //hangup if remote ISP clips the line - we want
        //an immediate indication that the line has been dropped
        if (!e.Open)
          InvokeLit(false);
      }
    }
    #endregion
		
    #region Internal Methods
    //Adds handlers for typed status to the port instance
    private void AddToDelegateChain()
    {
      //Don't mess with the delegate chain if we're already set up.
      if (_AddedToDelegateChain)
        return;

      //Initialize status
      ((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.StatusLight, DebugLogSubType.Start, _StatusLightType.ToString());

      //Add the correct delegate handler based on the StatusLightType
      switch (_StatusLightType)
      {
        // Every type except DCD, RX, TX and None assumes a ComPort. The Active setter keeps those
        // types away from a WinsockPort.
        case StatusLightType.Break:
          ((ComPort)_Port).LineError += new LineErrorEventHandler(StatusLight_LineError);
          break;

        case StatusLightType.CTS:
          // The light is seeded with the current level before subscribing, so it is correct even
          // before any change event arrives.
          this.InvokeLit(((ComPort)_Port).Cts);
          ((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
          break;

        case StatusLightType.None:
          break;

        case StatusLightType.DCD:
          // Overloaded for Winsock.  Winsock does not have a physical interface, but it 
          // would be useful to know the remote host is connected.
          if (_Port is ComPort)
          {
            this.InvokeLit(((ComPort)_Port).Dcd);
            ((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
          }
          else   // WinsockPort
          {
            InvokeLit(((WinsockPort)_Port).Connected);
          }
          break;

        case StatusLightType.DSR:
          this.InvokeLit(((ComPort)_Port).Dsr);
          ((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
          break;

        case StatusLightType.DTR:
          this.InvokeLit(((ComPort)_Port).Dtr);
          ((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
          break;

        case StatusLightType.Error:
          ((ComPort)_Port).LineError += new LineErrorEventHandler(StatusLight_LineError);
          break;

        // Ring is not seeded; it lights only from a ModemStatusChange event.
        case StatusLightType.Ring:
          ((ComPort)_Port).ModemStatusChange += new ModemStatusEventHandler(StatusLight_ModemStatusChange);
          break;

        case StatusLightType.RTS:
          this.InvokeLit(((ComPort)_Port).Rts);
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
      }
      // Set after the switch, including for None, so a matching RemoveFromDelegateChain runs
      // later.
      _AddedToDelegateChain = true;
    }

    //Removes typed status handlers from the port instance
    private void RemoveFromDelegateChain()
    {
      //Already removed, or never added in the first place.
      if (!_AddedToDelegateChain)
        return;

      // With no port there is nothing to detach; only the flag is reset.
      if (_Port == null)
      {
        _AddedToDelegateChain = false;
        return;
      }
      //Shut down debugging
      ((ILoggable)_Port).Log.AddDebugEntry(DebugLogType.StatusLight, DebugLogSubType.Remove, _StatusLightType.ToString());

      //Remove the delegate handler based on the StatusLightType
      switch (_StatusLightType)
      {
        case StatusLightType.Break:
          ((ComPort)_Port).LineError -= new LineErrorEventHandler(StatusLight_LineError);
          break;

        case StatusLightType.CTS:
          ((ComPort)_Port).ModemStatusChange -= new ModemStatusEventHandler(StatusLight_ModemStatusChange);
          break;

        case StatusLightType.None:
          break;

        case StatusLightType.DCD:
          // Overloaded for Winsock.  Winsock does not have a physical interface, but it 
          // would be useful to know the remote host is connected.
          if (_Port is ComPort)
            ((ComPort)_Port).ModemStatusChange -= new ModemStatusEventHandler(StatusLight_ModemStatusChange);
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
          // A handle of 0 means no port timer is held.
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

    #endregion

    #region Internal Data
    #region AutoText
    private void SetText()
    {
      // The caption is the enum name, for example "CTS" or "RX".
      if (_AutoText)
        this.Text = _StatusLightType.ToString();
      Invalidate();
    }
    #endregion
    
    #region Drawing
    protected void DrawText(Graphics g)
    {
      // Create a rectangle originating from the left of the drawn LED/image in size, 
      // and the full width and height of the control in dimensions.
      int left = this._LedSize.Width + 2;
      if (_Lit && _LitImage != null)
      {
        if (_ResizeImage)
        {
          // A resized image fills a square as wide as the control is high. For a 20-pixel-high
          // control the caption starts at x = 22.
          left = Height + 2;
        }
        else
        {               
          left = _LitImage.Width + 2;
        }
      }
      // Only one of these two blocks can apply, depending on _Lit. So left follows the image that
      // is shown now.
      if (!_Lit && _UnlitImage != null)
      {
        if (_ResizeImage)
        {
          left = Height + 2;
        }
        else
        {
          left = _UnlitImage.Width + 2;
        }
      }
      RectangleF rString = new RectangleF((float)left, 0.0F, (float)Width, (float)Height);
      // Draw string to the right of the LED/image.
			g.DrawString(Text, Font, new SolidBrush(ForeColor), rString);
    }
    #endregion
    #region UserControl
    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);

      // Regardless of which drawing algorithm we use to represent the data, we will still have to paint
      // a text string beside the drawing object.
      Rectangle drawingRect = Rectangle.FromLTRB(0, 0, Height, Height);
      if (_Lit)
      {
        // Use custom bitmap to associate with "Lit" condition
        if (_LitImage != null)
        {
          if (_ResizeImage)
          {
            // The full source image is scaled into the square, whatever its own size.
            e.Graphics.DrawImage(_LitImage, drawingRect, Rectangle.FromLTRB(0, 0, _LitImage.Width, _LitImage.Height), GraphicsUnit.Pixel);
          }
          else
          {
            // Drawn at its natural size from the top-left corner. DrawText then uses the image
            // width for its offset.
            e.Graphics.DrawImage(this._LitImage, 0, 0);
          }
        }
        else
        {
          // Use default LED drawing for "Lit" condition
          Pen p = new Pen(Color.Black);
          drawingRect = Rectangle.FromLTRB(0, 0, _LedSize.Width, _LedSize.Height);
          e.Graphics.DrawEllipse(p, drawingRect);
          e.Graphics.FillEllipse(new SolidBrush(_LitColor), drawingRect);
        }
      }
      else
      {
        if (this._UnlitImage != null)
        {
          // Use custom bitmap to associate with "Unlit" condition
          if (_ResizeImage)
          {
            e.Graphics.DrawImage(_UnlitImage, drawingRect, Rectangle.FromLTRB(0, 0, _UnlitImage.Width, _UnlitImage.Height), GraphicsUnit.Pixel);
          }
          else
          {
            e.Graphics.DrawImage(this._UnlitImage, 0, 0);
          }
        }
        else
        {
          // Use default LED drawing for "Unlit" condition
          Pen p = new Pen(Color.Black);
          drawingRect = Rectangle.FromLTRB(0, 0, _LedSize.Width, _LedSize.Height);
          e.Graphics.DrawEllipse(p, drawingRect);
          e.Graphics.FillEllipse(new SolidBrush(this._UnlitColor), drawingRect);
        }
      }
      // Paint text
      DrawText(e.Graphics);
    }
    #endregion

    private void InitFields()
    {
      rxTimerDelegate = new TimerCallback(RxTimerCallback);
      // Timeout.Infinite for both due time and period creates the timer dormant. Only Change calls
      // start it.
      _Timer = new System.Threading.Timer(rxTimerDelegate, null, Timeout.Infinite, Timeout.Infinite);
    }
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Handlers are detached before the timer is disposed, so the port can no longer call into
        // this control or re-arm a disposed timer.
        RemoveFromDelegateChain();
        if (_Port != null)
          _Port.PortOpenClose -= new PortOpenCloseEventHandler(StatusLight_PortOpenClose);
        if (_Timer != null)
          _Timer.Dispose();
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
    }
    #endregion
  }
}
