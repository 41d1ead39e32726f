using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections;
using System.Text;
using System.IO;
using System.Threading;

namespace DraraTix.TransPort
{
	/// <summary>
	/// A scrolling TTY terminal display control.
	/// </summary>
	public class TTYTerminal : TransPortBaseControl, ITerminal
	{
		#region Member Variables

		const bool cDefActive = false;
		const bool cDefHalfDuplex = false;
		const int cDefMaxRows = 24;
		const int cRowsMinimum = 10;
		const int cRowsMaximum = 1000;
		const int cDefMaxCols = 80;
		const int cColsMinimum = 10;
		const int cColsMaximum = 80;
		const int cDefBlinkRate = 500;
		const int cBlinkRateMinimum = 250;
		const bool cDefAutoScroll = true;
		const string CRLF = "\0x0D\0x0A";

		// the component
		private System.ComponentModel.Container components=null;

		// settings
		private bool _HalfDuplex;
		private bool _Active;
		private int _BlinkRate;
		private int _MaxRows;
		private int _MaxCols;

		// references to other stuff
		private IPort _Port;

		// view transform state
		private int _Rows;
		private int _Columns;
		private bool _AutoScroll;
		private int _Row;
		private int _Column;
		private int _TopIndex;
		private int _LeftIndex;
		private int _InUpdate;

		BorderStyle _BorderStyle;

		public enum ScrollBarVisibility {Enabled, EnabledOnDemand, Hidden, VisibleOnDemand}

		ScrollBarVisibility _HorzScrollBarVisibility;
		ScrollBarVisibility _VertScrollBarVisibility;

		bool _HideCursorOnFocusLost;

		// array of arrays of characters - populated with spaces for display
		internal ArrayList buffer;

        // blink timer
        private System.Threading.Timer _BlinkTimer;
        private System.Threading.TimerCallback _BlinkTimerDelegate;
        internal bool _BlinkOn;
        private bool _BlinkEnabled;

        // idle timer
        private System.Threading.Timer _IdleTimer;
        private System.Threading.TimerCallback _IdleTimerDelegate;
        private bool _IdleTimerOn;

        private Size _CharSize;

		private VScrollBar _VScroll;
		private HScrollBar _HScroll;

		private CharMap _CharMap;

		private SolidBrush _ControlBrush;
		private SolidBrush _ControlLightBrush;
		private SolidBrush _ControlDarkBrush;
		private SolidBrush _ForeBrush;
		private SolidBrush _BackBrush;

		private Bitmap controlBitmap;
		private Graphics controlGraphics;
		
		#endregion

		#region Public Constructors

		private void InitializeComponent()
		{
			components=new Container();
		}

		#endregion

		#region Private Constructors
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( _VScroll != null)
					_VScroll.Dispose();

				if ( _HScroll != null)
					_HScroll.Dispose();

				if (components != null) 
					components.Dispose();

				if ( _CharMap != null)
					_CharMap.ClearChars();

				if ( buffer != null )
				{
					buffer.Clear();
					buffer = null;
				}
			}

			base.Dispose( disposing );
		}

		~TTYTerminal()
		{
			Dispose(false);
		}

		internal void CreateScrollBars()
		{
			_VScroll = new VScrollBar();
			_VScroll.Minimum = 0;
			_VScroll.Maximum = 1;
			_VScroll.SmallChange = 1;
			_VScroll.LargeChange = _Rows;

			_VScroll.Visible = _MaxRows > _Rows;
			_VScroll.Left = this.Width - _VScroll.Width;
			_VScroll.Height = this.Height - _VScroll.Width;
			_VScroll.ValueChanged += new EventHandler(ScrollValueChanged);
			this.Controls.Add(_VScroll);

			_HScroll = new HScrollBar();
			_HScroll.Minimum = 0;
			_HScroll.Maximum = _MaxCols;
			_HScroll.SmallChange = 1;
			_HScroll.LargeChange = _Columns;
				
			_HScroll.Visible = _MaxCols > _Columns;
			_HScroll.Top = this.Height - _HScroll.Height;
			_HScroll.Width = this.Width - _VScroll.Width;
			_HScroll.ValueChanged += new EventHandler(ScrollValueChanged);
			this.Controls.Add(_HScroll);

			_VScroll.BringToFront();
			_HScroll.BringToFront();
			UpdateScrollBars();
		}

		internal void CreateCharMap()
		{
			_CharMap = new CharMap(CreateGraphics(), Font, ForeColor, BackColor);
		}
		
		#endregion

		#region Private Methods
		
		// called when AvailData is received - received data is parsed
		// to facilitate terminal emulation
		private void DataAvailHandler(object sender, DataAvailEventArgs e)
		{
			if (_Active)
			{
				// Each byte is widened directly to a char, so bytes 0x80 and above become the
				// matching Latin-1 code points; no other decoding is applied.
				var bytes = e.Data();
				for (var i = 0; i < bytes.Length; i++)
					OnEmulationHook((char)bytes[i]);

				// Only one idle refresh is pending at a time; it fires 100 ms after the first byte
				// of a burst and then repaints the cursor line.
				if (!_IdleTimerOn)
				{
					_IdleTimerOn = true;
					_IdleTimer.Change(100, -1 );
				}
			}
		}

		// bubbles up events from the emulation engine. A derived class can hook
		// the events for syntax highlighting, etc.
		protected virtual void OnEmulationHook(char inChar)
		{
			var args = new EmulationHookEventArgs( inChar );

			if (EmulationHook != null)
			{
				EmulationHook(this, args);
				if (args.Handled)
					return;
			}

			// A hook can swallow the character by setting Handled, or replace it with zero or more
			// characters, which are then processed in order.
			if (args.ReplacementChars == null)
				ProcessChar(inChar);
			else
				for (var i = 0; i < args.ReplacementChars.Length; i++)
					ProcessChar( args.ReplacementChars[i] );
		}

		protected virtual void OnCursorMoved()
		{
			var args = new CursorMovedEventArgs(_Row, _Column);
			if (CursorMoved != null)
				CursorMoved(this, args);
		}

		// called to refresh the last line
		private void IdleTimer_Trigger(Object state)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new TimerCallback(IdleTimer_Trigger), state);
				return;
			}
			_IdleTimerOn = false;
			RefreshCurrentLine();
		}

		private void BlinkTimer_Trigger(Object state)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new TimerCallback(BlinkTimer_Trigger), state);
				return;
			}
			if (_Active)
			{
				_BlinkOn = !_BlinkOn;
				RefreshCurrentLine();
			}
			else
				_BlinkOn = false;
		}

		private void StopBlinkTimer()
		{
			_BlinkTimer.Change(Timeout.Infinite, _BlinkRate);
			_BlinkOn = false;
		}

		private void StartBlinkTimer()
		{
			_BlinkTimer.Change(_BlinkEnabled ? 0 : Timeout.Infinite, _BlinkRate);
		}

		// check to see if the scroll bars need to be updates
		private void CheckScroll()
		{
			// The top line advances by at most one per call, which matches LF adding one line at a
			// time.
			if ( _Row > (_TopIndex + _Rows) )
				_TopIndex += 1;

			if ( buffer.Count > _VScroll.Maximum)
				_VScroll.Maximum = buffer.Count;

			// With auto-scroll on, the view is pinned to the last Rows lines once the buffer
			// outgrows the window.
			if (_AutoScroll)
				if (buffer.Count > _Rows)
					SetVScrollValue(buffer.Count - _Rows);
			
			UpdateScrollBars();
		}

		// updates the top index of the VScrollBar
		private void ScrollValueChanged(object sender, EventArgs e)
		{
			if (sender is VScrollBar)
			{
				// The top index is capped at Maximum minus Rows so the last page stays filled,
				// since the scroll bar's Value can reach higher than that.
				if ((((VScrollBar)sender).Value) > (_VScroll.Maximum - (_Rows)))
					_TopIndex = _VScroll.Maximum - _Rows;
				else
					_TopIndex = ((VScrollBar)sender).Value;

				Refresh();
			}

			if (sender is HScrollBar)
			{
				_LeftIndex = ((HScrollBar)sender).Value;
				Refresh();
			}
		}

		// process characters - which adds them to the current buffer and performs
		// the CR/LF logic
		private void ProcessChar(char c)
		{
			// Control characters with no case here, and tab, vertical tab and form feed, are
			// dropped without moving the cursor.
			if (c < 0x20 || c == 0x7f)
				switch (c)
				{
					case '\t':
						break;
					case '\v':
						break;
					case '\f':
						break;
					case '\a':
						ProcessBEL();
						return;
					case '\b':
						ProcessBS();
						return;
					case '\n':
						ProcessLF();
						return;
					case '\r':
						ProcessCR();
						return;
					case '\x7f':
						ProcessBS();
						return;
				}
			else
			{
				// Printable characters overwrite the character at the cursor, or append when the
				// cursor is at or past the end of the line; the column never runs ahead of the
				// line's length here.
				var sb = (StringBuilder)buffer[_Row];
				if (_Column >= sb.Length)
				{
					sb.Append( c );
					_Column = sb.Length;
				}
				else
					sb[_Column++] = c;

				// Wrapping at MaxCols does LF then CR, so text continues at column 0 of the next
				// row. With MaxCols 80, the 80th character puts the cursor on a new line.
				if (_Column >= _MaxCols)
				{
					ProcessLF();
					ProcessCR();
				}
				else
					OnCursorMoved();
			}
		}

		private void ProcessBS()
		{
			if (_Column > 0)
				_Column -= 1;
			else if (_Row > 0)
			{
				InvalidateLine(_Row);
				_Row -= 1;
				// Backspace at column 0 moves to the last character of the line above, not past
				// its end; on an empty line above the column stays at 0.
				_Column = Math.Max(0, ((StringBuilder)buffer[_Row]).Length - 1);
			}

			OnCursorMoved();
		}
		
		private void ProcessBEL()
		{
		}

		private void ProcessLF()
		{
			// The row is advanced first; a new line is appended only when the cursor moves past
			// the last buffered line, so a LF inside older text just moves down without adding
			// lines.
			if (++_Row >= buffer.Count)
			{
				// not enough lines in the buffer, so add one and set the current row
				// to it

				buffer.Add(new StringBuilder(""));
				// After appending, TrimRows may drop the oldest lines, shifting every index down
				// by the number removed, so the cursor row is taken from the buffer count again.
				_Row = buffer.Count - 1;
				TrimRows();
				OnCursorMoved();
				CheckScroll();
			}
		}

		private void ProcessCR()
		{
			_Column = 0;
			OnCursorMoved();
		}

		// refreshes the last line of the display (used for regular refreshes)
		private void RefreshCurrentLine()
		{
			_IdleTimer.Change(Timeout.Infinite, Timeout.Infinite);
			_IdleTimerOn = false;
			// The rectangle is placed relative to the top of the view; when the cursor row is
			// scrolled out of view it falls outside the client area.
			Rectangle rect = new Rectangle(0, (_Row - _TopIndex) * _CharSize.Height, Width, _CharSize.Height);
			Invalidate(rect);
		}

		private void InvalidateLine(int line)
		{
			if (line >= 0 && line < buffer.Count)
			{
				// Lines are placed from the top of the buffer, not the scrolled view, so this
				// lines up with the screen only when TopIndex is 0.
				Rectangle rect = new Rectangle(0, line * _CharSize.Height, Width, _CharSize.Height);
				Invalidate(rect);
			}
		}

		private void TrimRows()
		{
			BeginUpdate();

			// Oldest lines are dropped until at most MaxRows remain, and _Row is moved with them
			// so it keeps pointing at the same text. For example, with MaxRows 24 and 25 lines,
			// line 0 is removed and the cursor moves from row 24 to 23.
			while (_MaxRows < buffer.Count)
			{
				buffer.RemoveAt(0);
				_Row--;
			}

			// When the cursor's own line was among those dropped, it is clamped to the first line
			// and the column is cut to that line's length.
			if (_Row < 0)
			{
				_Row = 0;
				var test = ((StringBuilder)buffer[0]).ToString();
				_Column = _Column > test.Length ? test.Length : _Column;
				OnCursorMoved();
			}
			EndUpdate();
		}
	

		// draws the border around the control based on the border property
		private void DrawBevel(Graphics g, Color light, Color dark)
		{
			Rectangle r = new Rectangle(0,0,Width-1,Height-1);
			if (r.Width > 2 && r.Height > 2)
			{
				Pen lightPen = new Pen(light);
				Pen darkPen = new Pen(dark);
				
				g.DrawLine(lightPen, r.Right, r.Top, r.Right, r.Bottom);
				g.DrawLine(lightPen, r.Right, r.Bottom, r.Left, r.Bottom);
				g.DrawLine(darkPen, r.Right, r.Top, r.Left, r.Top);
				g.DrawLine(darkPen, r.Left, r.Top, r.Left, r.Bottom);

				lightPen.Dispose();
				darkPen.Dispose();
			}
		}

		protected void DrawBorder(Graphics g)
		{
			switch (_BorderStyle)
			{
				default:
					return;
				case BorderStyle.Fixed3D:
					DrawBevel(g, SystemColors.ControlLight, SystemColors.ControlDark);
					break;
				case BorderStyle.FixedSingle:
					DrawBevel(g, SystemColors.ControlDark, SystemColors.ControlDark);
					break;
			}
		}

		// draws the cursor over top of the cursor location (invert colors)
		protected void DrawCaret(Graphics g)
		{
			if (((StringBuilder)buffer[_Row]).Length > _Column)
			{
				char c = ((StringBuilder)buffer[_Row])[_Column];
				// The cursor is drawn as the inverted glyph of the character under it, or as a
				// solid block past the end of the line; the 2-pixel offset matches the text's left
				// margin.
				g.DrawImage( _CharMap.Invert(c), _Column * _CharSize.Width + 2, (_Row - _TopIndex) * _CharSize.Height);
			}
			else
			{
				Rectangle r = new Rectangle(_Column * _CharSize.Width + 2, (_Row - _TopIndex) * _CharSize.Height, _CharSize.Width, _CharSize.Height);
				g.FillRectangle(_ForeBrush, r);
			}
		}

		// safely sets the VScroll.Value property
		protected void SetVScrollValue(int val)
		{
			// Clamping to the upper limit comes first, so when the buffer is shorter than the
			// window the result becomes negative and is then raised to Minimum.
			int newValue = val;
			if (newValue > _VScroll.Maximum - _Rows)
				newValue = _VScroll.Maximum - _Rows;

			if (newValue < _VScroll.Minimum)
				newValue = _VScroll.Minimum;

			_VScroll.Value = newValue;
		}

		// safely sets the HScroll.Value property
		protected void SetHScrollValue(int val)
		{
			int newValue = val;
			
			if (newValue < _HScroll.Minimum)
				newValue = _HScroll.Minimum;

			if (newValue > _HScroll.Maximum)
				newValue = _HScroll.Maximum;

			_HScroll.Value = newValue;
		}
		
		// update scroll bar visibility & paint area
		private void UpdateScrollBars()
		{
			switch (_VertScrollBarVisibility)
			{
				case ScrollBarVisibility.Enabled:
					_VScroll.Enabled = true;
					_VScroll.Visible = true;
					break;
				case ScrollBarVisibility.EnabledOnDemand:
					if (_MaxRows > _Rows)
						_VScroll.Enabled = true;
					else
						_VScroll.Enabled = false;
					_VScroll.Visible = true;
					break;
				case ScrollBarVisibility.Hidden:
					_VScroll.Visible = false;
					_VScroll.Enabled = false;
					break;
				case ScrollBarVisibility.VisibleOnDemand:
					if (_MaxRows > _Rows)
						_VScroll.Visible = true;
					else
						_VScroll.Visible = false;
					_VScroll.Enabled = _VScroll.Visible;
					break;
			}

			switch (_HorzScrollBarVisibility)
			{
				case ScrollBarVisibility.Enabled:
					_HScroll.Enabled = true;
					_HScroll.Visible = true;
					break;
				case ScrollBarVisibility.EnabledOnDemand:
					if (_MaxCols > _Columns)
						_HScroll.Enabled = true;
					else
						_HScroll.Enabled = false;
					_HScroll.Visible = true;
					break;
				case ScrollBarVisibility.Hidden:
					_HScroll.Visible = false;
					_HScroll.Enabled = false;
					break;
				case ScrollBarVisibility.VisibleOnDemand:
					if (_MaxCols > _Columns)
						_HScroll.Visible = true;
					else
						_HScroll.Visible = false;
					_HScroll.Enabled = _HScroll.Visible;
					break;
			}
			if (_HScroll.Visible == true && _VScroll.Visible == false)
				_HScroll.Width = Width;
			else if (_HScroll.Visible == false && _VScroll.Visible == true)
				_VScroll.Height = Height;
			else if (_HScroll.Visible == true && _VScroll.Visible == true)
			{
				_VScroll.Height = Height - _VScroll.Width;
				_HScroll.Width = Width - _VScroll.Width;
			}

			// Rows and columns are recomputed from the space left after the visible bars; a zero
			// character size here would divide by zero.
			_Rows = (Height - (_HScroll.Visible ? _HScroll.Height : 0)) / _CharSize.Height;
			_Columns = (Width - (_VScroll.Visible ? _VScroll.Width : 0)) / _CharSize.Width;
		}

		#endregion

		#region Protected Methods

		// focus
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			Focus();
		}

		// OnPaint is overridden and double buffering used to reduce flicker
		// create the bitmap for double buffering if necesary
		protected override void OnPaint(PaintEventArgs pe)
		{
			// While BeginUpdate calls are outstanding, painting is skipped entirely; EndUpdate
			// invalidates so the skipped paint catches up.
			if (_InUpdate > 0)
				return;
			
			base.OnPaint(pe);
		
			// The off-screen bitmap is created lazily at the current size; OnResize drops it so
			// the next paint allocates one matching the new size.
			if (controlBitmap == null)
			{
				controlBitmap = new Bitmap(Width, Height);
				controlGraphics = Graphics.FromImage(controlBitmap);
			}

			Rectangle r = new Rectangle(0,0,Width,Height);
			controlGraphics.FillRectangle(_BackBrush, r);
 			// The corner square between the two scroll bars is filled with the control colour so
 			// text never shows there.
 			if (_VScroll.Visible && _HScroll.Visible)
			{
				r = new Rectangle(_VScroll.Left, _VScroll.Bottom, _VScroll.Width, _HScroll.Height);
				controlGraphics.FillRectangle(_ControlBrush, r);
			}

				// draw the lines of text
			int len = _TopIndex + _Rows;
			if (len > buffer.Count)
				len = buffer.Count;

			for (int i = _TopIndex; i < len; i++)
			{
				int y = (i - _TopIndex) * _CharSize.Height;

				StringBuilder sb = (StringBuilder)buffer[i];

				int sbLen = sb.Length;
				char c;
				int x = 2;
				// Drawing starts at the horizontal scroll offset and keeps going to the end of the
				// line; characters that extend past the right edge are clipped by the bitmap.
				for(int j = _LeftIndex; j < sbLen; j++)
				{
					c = sb[j];
					controlGraphics.DrawImage(_CharMap[c], x, y);
					x += _CharSize.Width;
				}
			}
			
				if (_BlinkOn)
					DrawCaret(controlGraphics);

				DrawBorder(controlGraphics);

				// copy the off screen buffer to the current control graphics object
				pe.Graphics.DrawImage(controlBitmap, 0, 0);
		}


		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			// by overriding OnPaintBackground, and not calling the base function,
			// we avoid the excess erase/paint flicker when invalidation occurs

		}


		#endregion
	
		#region Public Properties

		public override Font Font
		{
			get
			{
				return base.Font;
			}
			set
			{
				base.Font = value;
				// The cell size is the measured size of "W" with 2 pixels removed from the width,
				// for example 9x15 becomes 7x15; every grid position and the visible row and
				// column counts come from it.
				Graphics g = CreateGraphics();
				SizeF size = g.MeasureString("W", Font);
				_CharSize = size.ToSize();
				_CharSize.Width -= 2;
				if (_CharMap != null)
					_CharMap.Font = Font;

				// The height is snapped to a whole number of rows of the new font size.
				if (_Rows != (Height / _CharSize.Height))
					Height = _Rows * _CharSize.Height;
				// force refresh
				Invalidate();
			}
		}

		public override Color ForeColor
		{
			get
			{
				return base.ForeColor;
			}
			set
			{
				_ForeBrush = new SolidBrush(value);
				base.ForeColor = value;
				if (_CharMap != null)
					_CharMap.ForeColor = ForeColor;
			}
		}
		
		public override Color BackColor
		{
			get
			{
				return base.BackColor;
			}
			set
			{
				_BackBrush = new SolidBrush(value);
				base.BackColor = value;
				if (_CharMap != null)
					_CharMap.BackColor = BackColor;
			}
		}

		// handles INPUT back to the terminal

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			// Keys are sent only while the terminal is active and the port is open; any error from
			// sending or echoing is swallowed so a key press never throws.
			if (_Active && _Port != null && _Port.Open)
			{
				try{
					_Port.Put(e.KeyChar);
					// In full duplex the key is echoed locally; in half duplex the display relies
					// on the remote end echoing it back.
					if (!_HalfDuplex)
						ProcessChar(e.KeyChar);
				}
				catch{}
			}
		}

		protected override void OnGotFocus(EventArgs e)
		{
			ShowCursor();
			base.OnGotFocus(e);
		}

		protected override void OnLostFocus(EventArgs e)
		{

			if (_HideCursorOnFocusLost)
				HideCursor();
			
			base.OnLostFocus(e);
		}

		protected override void OnResize(EventArgs e)
		{
			// dispose of the off-screen buffer - this will cause it to be re-allocated
			// next OnPaint
			if (controlBitmap != null)
				controlBitmap.Dispose();
			controlBitmap = null;
			if (controlGraphics != null)
				controlGraphics.Dispose();

			// resize can get called in the base constructor
			// make sure the scroll bars are not null
			if (_HScroll == null || _VScroll == null)
				return;

			_Rows = (Height - (_HScroll.Visible ? _HScroll.Height : 0)) / _CharSize.Height;
			_Columns = (Width - (_VScroll.Visible ? _VScroll.Width : 0)) / _CharSize.Width;

			_VScroll.Left = this.Width - _VScroll.Width;
			_VScroll.Height = this.Height - _HScroll.Height;

			_HScroll.Width = this.Width - _VScroll.Width;
			_HScroll.Top = this.Height - _HScroll.Height;
			CheckScroll();

			base.OnResize(e);
		}

		#endregion

		#region Public Events

		/// <summary>
		/// Fires on each character to allow manipulation before 
		/// UI processing.
		/// </summary>

		public event EmulationHookEventHandler EmulationHook;

		/// <summary>
		/// Fires when the cursor location changes.
		/// </summary>
		public event CursorMovedEventHandler CursorMoved;

		/// <summary>
		/// Gets/sets the text in Control
		/// </summary>
		public override string Text
		{
			get
			{
				var sb = new StringBuilder();
				foreach (var s in buffer)
				    sb.Append(s);
				return sb.ToString();
			}
			set
			{
				Clear();
				Write(value);
			}
		}
		protected virtual bool ShouldSerializeText()
		{
			return false;
		}


		
		#endregion

		#region Public Properties

		/// <summary>
		/// Determines whether the terminal scrolls the view to display the latest text
		/// as it is received.
		/// </summary>
		[DefaultValue(cDefAutoScroll)]
		public bool AutoScroll
		{
			get { return _AutoScroll; }
			set { _AutoScroll = value;	}
		}

		/// <summary>
		/// Gets/sets the control border appearance
		/// </summary>
		[DefaultValue(BorderStyle.Fixed3D)]
		public BorderStyle BorderStyle
		{
			get { return _BorderStyle; }
			set
			{
				if( _BorderStyle == value )
					return;

				_BorderStyle = value;

				Invalidate();
			}
		}
		
		/// <summary>
		/// Gets/sets whether the control uses half duplex mode
		/// </summary>
		[DefaultValue(cDefHalfDuplex)]
		public bool HalfDuplex
		{
			get { return _HalfDuplex; }
			set	{ _HalfDuplex = value; }
		}

		/// <summary>
		/// Gets/sets whether the terminal processes received data
		/// </summary>
		[DefaultValue(cDefActive)]
		public bool Active
		{
			get { return _Active; }
			set	{ _Active = value; }
		}

		/// <summary>
		/// Gets/sets the blink rate of the cursor.
		/// </summary>
		[DefaultValue(cDefBlinkRate)]
		public int BlinkRate
		{
			get { return _BlinkRate; }
			set
			{
				if (_BlinkRate != value)
				{
					// Rates below 250 ms are raised to 250 ms, and the timer is restarted so the
					// new period applies at once.
					if (value < cBlinkRateMinimum)
						_BlinkRate = cBlinkRateMinimum;
					else
						_BlinkRate = value;

					StartBlinkTimer();
				}
			}
		}

		/// <summary>
		/// Gets/sets the maximum number of rows saved in the control's buffer
		/// for the scroll buffer
		/// </summary>
		[DefaultValue(cDefMaxRows)]
		public int MaxRows
		{
			get { return _MaxRows; }
			set { _MaxRows = value; }
		}

		/// <summary>
		/// Gets/sets the maximum number of columns for the control.
		/// </summary>
		[DefaultValue(cDefMaxCols)]
		public int MaxCols
		{
			get { return _MaxCols; }
			set { _MaxCols = value; }
		}
		
		/// <summary>
		/// Gets/sets the port for the control. This is how the control receives
		/// and sends data.
		/// </summary>
		public IPort Port
		{
			get { return _Port; }
			set
			{
				// Only the current port's DataAvail event is subscribed; the old port is unhooked
				// first so data isn't handled twice.
				if (value != _Port)
				{
					if (_Port != null)
						_Port.DataAvail -= new DataAvailEventHandler(DataAvailHandler);
					if (value != null)
						value.DataAvail += new DataAvailEventHandler(DataAvailHandler);

					_Port = value;
				}
			}
		}

		/// <summary>
		/// Gets/sets the current row
		/// </summary>
		public int Row
		{
			get { return _Row; }
			set
			{
				// Rows outside the buffer are ignored rather than throwing, and the cursor blink
				// is stopped while the cursor is moved so it isn't drawn on both lines.
				if (value == _Row || value < 0 || value >= buffer.Count)
					return;

				StopBlinkTimer();

				InvalidateLine(_Row);
				// The column is clamped so the cursor stays no further than the end of the new,
				// possibly shorter, line.
				_Row = value < buffer.Count ? value : buffer.Count;

				// the new row could have a shorter string length than
				// the existing column, so adjust the column if necessary
				var test = ((StringBuilder)buffer[_Row]).ToString();
				_Column = _Column > test.Length ? test.Length : _Column;
				OnCursorMoved();

				StartBlinkTimer();			
			}
		}

		/// <summary>
		/// Gets/sets the current column
		/// </summary>
		public int Column
		{
			get { return _Column; }
			set
			{
				_Column = value;
				OnCursorMoved();
			}
		}

		/// <summary>
		/// Gets/sets the top line (current scroll position)
		/// </summary>
		public int TopIndex
		{
			get { return _TopIndex; }
			set
			{
				_TopIndex = value;
				Invalidate();
			}
		}

		/// <summary>
		/// Gets/sets the number of visible columns
		/// </summary>
		[DefaultValue(cDefMaxCols)]
		public int Columns
		{
			get { return _Columns; }
			set
			{
				if (value != _Columns)
				{
					_Columns = value;
					// resize the terminal only if width mismatch
					if (_Columns != (Width / _CharSize.Width))
						Width = _Columns * _CharSize.Width;
					_HScroll.Visible = _MaxCols > _Columns;
					_HScroll.LargeChange = _Columns;
					Invalidate();
				}
			}
		}

		/// <summary>
		/// Gets/sets the number of visible rows for the control.
		/// </summary>
		[DefaultValue(cDefMaxRows)]
		public int Rows
		{
			get { return _Rows; }
			set
			{
				if (value != _Rows)
				{
					_Rows = value;
					// resize the terminal only if height mismatch
					if (_Rows != (Height / _CharSize.Height))
						Height = _Rows * _CharSize.Height;
					_VScroll.LargeChange = _Rows;
					Invalidate();
				}
			}
		}

		[DefaultValue(ScrollBarVisibility.Enabled)]
		public ScrollBarVisibility HorzScrollBarVisibility
		{
			get	{ return _HorzScrollBarVisibility; }
			set
			{
				if (_HorzScrollBarVisibility != value)
				{
					_HorzScrollBarVisibility = value;

					HideCursor();
					UpdateScrollBars();
					Invalidate();
					// The cursor is shown again when focused, or when unfocused but not set to
					// hide on focus loss.
					if (Focused || !Focused && !_HideCursorOnFocusLost)
						ShowCursor();
				}
			}
		}

		[DefaultValue(ScrollBarVisibility.Enabled)]
		public ScrollBarVisibility VertScrollBarVisibility
		{
			get { return _VertScrollBarVisibility; }
			set
			{
				if (value != _VertScrollBarVisibility)
				{
					_VertScrollBarVisibility = value;
					HideCursor();
					UpdateScrollBars();
					Invalidate();
					if (Focused || !Focused && !_HideCursorOnFocusLost)
						ShowCursor();
				}
			}
		}

		/// <summary>
		/// Gets/sets whether the cursor is hidden when the control does not have focus
		/// </summary>
		[DefaultValue(true)]
		public bool HideCusorOnFocusLost
		{
			get	{ return _HideCursorOnFocusLost; }
			set
			{
				_HideCursorOnFocusLost = value;
				if (!Focused)
				{
					if (value == true)
						HideCursor();
					else
						ShowCursor();
				}
			}
		}

		/// <summary>
		/// Returns the number of lines in the control buffer
		/// </summary>
		public int NumLines
		{
			get { return buffer.Count; }
		}

		/// <summary>
		/// Line indexer over the whole buffer, not the visible window; an index outside
		/// 0..NumLines-1 throws instead of returning an empty string as GetLine does.
		/// </summary>
		public string this[int i]
		{
			get
			{
				if (i < 0 || i >= buffer.Count)
					throw new IndexOutOfRangeException();
				
				return ((StringBuilder)buffer[i]).ToString();
			}
			set
			{
				if (i < 0 || i >= buffer.Count)
					throw new IndexOutOfRangeException();

				var sb = new StringBuilder(value);
				buffer[i] = sb;
				Invalidate();

			}
		}

		/// <summary>
		/// Here x picks the buffered line and y the column, the reverse of screen coordinates; the
		/// getter returns a space for a column past the end of a shorter line but inside the
		/// visible width.
		/// </summary>
		public char this[int x, int y]
		{
			get
			{
				if (x < 0 || x >= buffer.Count)
					throw new IndexOutOfRangeException();

				var sb = (StringBuilder)buffer[x];

				if (y < 0 || y >= _Columns)
					throw new IndexOutOfRangeException();

				return y >= sb.Length ? ' ' :  sb[y];

			}
			set
			{
				if (x < 0 || x >= buffer.Count)
					throw new IndexOutOfRangeException();

				var sb = (StringBuilder)buffer[x];

				if (y < 0 || y >= _Columns)
					throw new IndexOutOfRangeException();
				
				// Unlike the getter, a column beyond the line's current length is not padded, so
				// the StringBuilder indexer throws for it.
				sb[y] = value;
				Invalidate();
			}
		}
		
		#endregion
	
		#region Public Methods

		/// <summary>
		/// Clears the control buffer
		/// </summary>
		public void Clear()
		{
			if ( buffer != null )
			{
				buffer.Clear();
			}
			// One empty line always stays in the buffer, since the cursor and drawing code index
			// buffer[_Row] without checking for an empty buffer.
			buffer.Add(new StringBuilder());
			_Row = 0;
			_Column = 0;
			// Value is reset before Maximum is lowered so it is never above the new maximum.
			_VScroll.Value = 0;
			_VScroll.Maximum = buffer.Count;
			OnCursorMoved();
			Invalidate();
		}

		public string GetLine(int index)
		{
			if ( (index > -1) && (index < buffer.Count) ) 
			{
				StringBuilder sb = (StringBuilder)buffer[index];
				return sb.ToString();
			}
			else
			{
				return "";
			}
		}

		public void Write(char c)
		{
			Write(c.ToString());
		}

		public void Write(string s)
		{
			// Text goes through the same byte path as received data, so it passes through the
			// emulation hook and is dropped unless Active is true.
			byte[] b = Misc.StringToBytes(s);
			DataAvailEventArgs e = new DataAvailEventArgs(b, b.Length);
			DataAvailHandler(this, e);
		}

		public void Write(byte[] bytes)
		{
			DataAvailEventArgs e = new DataAvailEventArgs(bytes, bytes.Length);
			DataAvailHandler(this, e);
		}

		public void Write(Byte b)
		{
			byte[] bytes = new byte[1];
			bytes[0] = b;
			DataAvailEventArgs e = new DataAvailEventArgs(bytes, bytes.Length);
			DataAvailHandler(this, e);
		}

		public void Write(System.IO.Stream stream)
		{
			int i;
			do
			{
				byte[] bytes = new byte[1024];
				// Reads in 1024-byte chunks until the stream reports end of data.
				i = stream.Read(bytes, 0, 1024);
				if (i==0)
					return;
				if (i < 1024)
					Array.Copy(bytes, 0, bytes, 0, i);

				DataAvailEventArgs e = new DataAvailEventArgs(bytes, bytes.Length);
				DataAvailHandler(this, e);
			} while (i>0);
			return;
		}

		public void Write(byte[] bytes, int index, int count)
		{
			// The count is cut to what fits after the index, and nothing is written when that
			// leaves zero or less.
			if (bytes.Length < index + count)
				count = bytes.Length - index;
			if (count > 0)
			{
				byte[] temp = new byte[count];
				Array.Copy(bytes, index, temp, 0, count);
				DataAvailEventArgs e = new DataAvailEventArgs(temp, bytes.Length);
				DataAvailHandler(this, e);
			}
		}

		public void Write(byte[] bytes, int index)
		{
			if (index < bytes.Length)
			{
				byte[] temp= new byte[bytes.Length - index];
				Array.Copy(bytes, index, temp, 0, temp.Length);
				DataAvailEventArgs e = new DataAvailEventArgs(temp, bytes.Length);
				DataAvailHandler(this, e);
			}
		}

		// usage: comport.Write("string",'c',(byte)0x45,byte[]{0x78, 0x78})
		public void Write(params object[] o)
		{
			for (int i =0; i < o.Length; i ++)
			{
				if (o[i] is byte)
					Write((byte)o[i]);
				else if (o[i] is byte[])
					Write((byte[])o[i]);
				else if (o[i] is char)
					Write((char)o[i]);
				else if (o[i] is char[])
				{
					// Each char is cut to its low byte before writing, so characters above 0xFF
					// lose their high bits.
					for (int j = 0; j < ((char[])o[i]).Length; j++)
						Write((byte)((char[])o[i])[j]);
				}
				else if (o[i] is string)
					Write((string)o[i]);
				else if (o[i] is Stream)
					Write((Stream)o[i]);
				else if (o[i] is CharConstant)
					Write((byte)(CharConstant)o[i]);
				else
					throw new ArgumentException("Invalid type for Write");	
			}
		}

		public void WriteLine(string s)
		{
			Write(string.Format("{0}\r\n",s));
		}

		public bool RowInView(int row)
		{
			// The row just below the last visible one also counts as in view.
			return (row >= _TopIndex) && (row <= (_TopIndex + _Rows));
		}

		public void BeginUpdate()
		{
			_InUpdate++;
		}

		public void EndUpdate()
		{
			// Extra EndUpdate calls cannot push the counter below zero, and each call invalidates
			// even while other updates are still open.
			_InUpdate--;
			if (_InUpdate < 0)
				_InUpdate = 0;
			Invalidate();
		}

		// hides the cursor
		public void HideCursor()
		{
			_BlinkEnabled = false;
			_BlinkTimer.Change(Timeout.Infinite, _BlinkRate);
			_BlinkOn = false;
			RefreshCurrentLine();
		}

		// shows the cursor
		public void ShowCursor()
		{
			_BlinkEnabled = true;
			_BlinkTimer.Change(0, _BlinkRate);
		}

		public StringBuilder GetLineAsStringBuilder(int i)
		{
			if (i < 0 || i >= buffer.Count)
				throw new IndexOutOfRangeException();
				
			var sb = (StringBuilder)buffer[i];
			return sb;
		}

		public void SetLineAsStringBuilder(int i, StringBuilder sb)
		{
			if (i < 0 || i >= buffer.Count)
				throw new IndexOutOfRangeException();

			buffer[i] = sb;
			Invalidate();
		}
		#endregion
	}
}
