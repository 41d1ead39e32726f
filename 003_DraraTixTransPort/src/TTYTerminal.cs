using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Text;
using System.Runtime.CompilerServices;

namespace DraraTix.TransPort
{
	/// <summary>
	/// A TTY terminal control bound to a communications port
	/// </summary>
    public partial class TTYTerminal : DraraTix.TransPort.TransPortBaseControl, ITerminal
	{
		#region Class Constructor/Destructor
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_VScroll != null)
					_VScroll.Dispose();
				if (_HScroll != null)
					_HScroll.Dispose();
				if (components != null)
					components.Dispose();
				if (_CharMap != null)
					_CharMap.ClearChars();
				if (buffer != null)
				{
					buffer.Clear();
					buffer = null;
				}
			}
			base.Dispose(disposing);
		}

		~TTYTerminal()
		{
			base.Dispose();
		}

		/// <summary>
		/// When the control is sited at design time and the Port is not yet set,
		/// find it in the container
		/// </summary>
		[DesignOnly(true)]
		public override ISite Site
		{
			get { return base.Site; }
			set
			{
				base.Site = value;
				// Set _Port to a valid value (even if it is null)
				if (Site != null && DesignMode && Port == null)
					Port = Misc.FindPort(Site.Container);
			}
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}

        protected override Size DefaultSize
        {
            get
            {
                return new Size(200, 150);
            }
        }

		/// <summary>
		/// Called internally from OnHandleCreated. Creates scrollbars for the terminal 
		/// control.
		/// </summary>
		/// <remarks>
		/// Must be called after the terminal control handle is created so its Dock style
		/// property can be modified.
		/// </remarks>
		internal void CreateScrollBars()
		{
			// create a horizontal and vertical scroll bar, and add
			// it to the forms control collection			
			_VScroll			= new VScrollBar();
			_VScroll.Minimum	= 0;
			_VScroll.Maximum	= 1;
			_VScroll.SmallChange = 1;
			_VScroll.LargeChange = _Rows;
			_VScroll.Visible	= (_MaxRows > _Rows);
			_VScroll.Left       = Width - _VScroll.Width;
			_VScroll.Height = this.Height - _VScroll.Width;
			_VScroll.ValueChanged += new EventHandler(ScrollValueChanged);
			Controls.Add(_VScroll);

			_HScroll			= new HScrollBar();
			_HScroll.Minimum	= 0;
			_HScroll.Maximum	= _MaxCols;
            _HScroll.SmallChange = 1;
			_HScroll.LargeChange= _Columns;
			_HScroll.Visible	= (_MaxCols > _Columns);
			_HScroll.Top		= this.Height - _HScroll.Height;
			_HScroll.Width		= this.Width - _VScroll.Width;
			_HScroll.ValueChanged += new EventHandler(ScrollValueChanged);
			Controls.Add(_HScroll);
			_VScroll.BringToFront();
			_HScroll.BringToFront();
			
			// update the scroll positions
			UpdateScrollBars();
		}
		
		/// <summary>
		/// Creates the Image representations of characters. Must be called after handle
		/// is created.
		/// </summary>
		internal void CreateCharMap()
		{
			_CharMap = new CharMap(CreateGraphics(), this.Font, this.ForeColor, this.BackColor);
		}

		private void DataAvailHandler(object sender, DataAvailEventArgs e)
		{
			if (_Active)
			{
				byte[] bytes = e.Data();
				for (int i = 0; i < bytes.Length; i++)
				{
					// Each byte is widened straight to a char, so values 0-255 map one-to-one onto
					// chars and no text decoding takes place.
					OnEmulationHook((char)bytes[i]);
				}
				// The idle timer is armed once per burst: while _IdleTimerOn is set, later data
				// does not push the 100 ms repaint back, so a steady stream still repaints about
				// every 100 ms.
				if (!_IdleTimerOn)
				{
                    // The TimerCallback delgate(IdleTimerTrigger) has no return type
					// When a state object is NOT passed, the Change method must be passed
					// Timeout.Infinite instead of -1; they are both the same.
					_IdleTimerOn = true;
					// One-shot: due in 100 ms with no period, so IdleTimer_Trigger runs once and
					// clears the flag.
					_IdleTimer.Change(100, Timeout.Infinite);
				}
			}
		}

		/// <summary>
		/// Raises the OnEmulationHook event.
		/// </summary>
		/// <param name="inChar"></param>
		/// <remarks>
		/// This is where all the fun is
		/// </remarks>
		protected virtual void OnEmulationHook(char inChar)
		{
			// A handler can set Handled to drop the character, supply ReplacementChars to stand in
			// for it (an empty set drops it too), or do neither so the original character is
			// processed.
			EmulationHookEventArgs e = new EmulationHookEventArgs(inChar);
			// Call external hook if attached
			if (_EmulationHook != null)
			{
				_EmulationHook(this, e);
				if (e.Handled)
					return;
			}
			// If the external handler did not set any replacement
			// characters, process the GIVEN char
			if (e.ReplacementChars == null)
			{
				ProcessChar(inChar);
				return;
			}

			// Replacement characters go through ProcessChar one by one without being offered to
			// the hook again.
			foreach (char c in e.ReplacementChars)
			{
				ProcessChar(c);
			}
		}

		/// <summary>
		/// Raises the OnCursorMoved event
		/// </summary>
		protected virtual void OnCursorMoved()
		{
			CursorMovedEventArgs e  = new CursorMovedEventArgs(_Row, _Column);
			if (_CursorMoved != null)
			{
				_CursorMoved(this, e);
			}
		}

        /// <summary>
        /// Runs on a thread-pool thread; clearing the flag first lets the next data arrival re-arm
        /// the timer.
        /// </summary>
        private void IdleTimer_Trigger(Object state)
		{
			_IdleTimerOn = false; // Reset the timer flag
			// Repaint the line
            RefreshCurrentLine();
        }

		private void BlinkTimer_Trigger(Object state)
		{
			// Update blink flag
			if (_Active)
			{
				// Toggling the flag makes OnPaint draw the caret on one tick and skip it on the
				// next, so one full blink takes two BlinkRate periods.
				_BlinkOn = !_BlinkOn;
				RefreshCurrentLine();
			}
			else
				_BlinkOn = false;
		}

		private void StopBlinkTimer()
		{
			// Change(int dueTime, int period) Duetime is amount of time 
			// before timer starts (in ms) and period is interval between fires (ms)
            // The TimeCallback delegate (BlinkTimerTrigger) has no return value
			// When a state object is NOT passed, the Change method must be passed
			// Timeout.Infinite instead of -1; they are both the same.
			_BlinkTimer.Change(Timeout.Infinite, _BlinkRate);
			_BlinkOn = false;
		}

		private void StartBlinkTimer()
		{
			// Change(int dueTime, int period) Duetime is amount of time 
			// before timer starts (in ms) and period is interval between fires (ms)
			// When a state object is NOT passed, the Change method must be passed
			// Timeout.Infinite instead of -1; they are both the same.
			_BlinkTimer.Change((_BlinkEnabled) ? 0 : Timeout.Infinite, _BlinkRate);
		}

		/// <summary>
		/// Called before a character is processed to see
		/// if scroll adjustment is necessary
		/// </summary>
		private void CheckScroll()
		{
			// Scrolls the top index by at most one row per call, which keeps pace with ProcessLF
			// adding one row at a time.
			if (_Row > _TopIndex + _Rows)
			{
				_TopIndex++;
			}
			if (_VScroll == null || _HScroll == null)
				return;
			// Maximum only grows here; TrimRows keeps buffer.Count at or below _MaxRows, so
			// Maximum levels off at _MaxRows.
			if (buffer.Count > _VScroll.Maximum)
				_VScroll.Maximum = buffer.Count;
			if (_AutoScroll && (buffer.Count > _Rows))
			{
				// With 30 rows buffered and 24 on screen, the scroll value becomes 6 so the last
				// row is at the bottom.
				SetVScrollValue(buffer.Count - _Rows);
			}
			UpdateScrollBars();	
		}
		#endregion

		#region Class Private methods and events
		private void ScrollValueChanged(object sender, EventArgs e)
		{
			if (sender is VScrollBar)
			{
				// Clamps so the view never starts past the last full page, e.g. Maximum 30 and 24
				// rows gives a top index of at most 6.
				if (((VScrollBar)sender).Value > _VScroll.Maximum - _Rows)
				{
					_TopIndex = _VScroll.Maximum - _Rows;
				}
				else
				{
					_TopIndex = ((VScrollBar)sender).Value;
				}
				Refresh();
			}
			if (sender is HScrollBar)
			{
				_LeftIndex = ((HScrollBar)sender).Value;
				Refresh();
			}
		}

		private void ProcessChar(char c)
		{
			// Control characters (below space, plus DEL) are never stored in the buffer; tab, VT
			// and FF are swallowed with no effect.
			if ((c < ' ') || (c == 127))
			{
				switch (c)
				{
					case (char)0x0a:
						ProcessLF();
						break;
					case (char)0x0d:
						ProcessCR();
						break;
					case (char)0x08:
					case (char)0x7f: // not sure if this is right but it works
						ProcessBS();
						break;
					case '\t':
						break;
					case (char)0x07: // beep
						ProcessBEL();
						break;
					case (char)11:
						break;
					case (char)12:
						break;
				}
				return;
			}
                // Printable characters overwrite in place when the cursor is inside the line and
                // append at its end otherwise; the cursor then sits one past the written
                // character.
                StringBuilder s = buffer[Row] as StringBuilder;
                if (_Column < s.Length)
                    s[_Column++] = c;
                else
                {
                    s.Append(c);
                    _Column = s.Length;
                }
                // limit to Columns-1 (no newlines)
                if (_Column >= _MaxCols)
                {
                    ProcessLF();
                    ProcessCR();
                }
                else
                {
                    // Raise the "cursor moved" event
                    OnCursorMoved();
                }
		}

		/// <summary>
		/// Process Backspace
		/// </summary>
		private void ProcessBS()
		{
			// At column 0 backspace moves to the last character of the previous row; the character
			// under the cursor is not erased.
			if (_Column > 0)
			{
				_Column--;
			}
			else if (_Row > 0)
			{
                InvalidateLine(_Row); // Redraw the old line
                --_Row; // Move up to the last row
                // Move to the end of the row
                _Column = Math.Max(0, (buffer[_Row] as StringBuilder).Length - 1);
	        }
			//IMPORTANT: Should always be the last thing done in this method
			OnCursorMoved();
        }

		private void ProcessBEL()
		{
		}

		/// <summary>
		/// Process Linefeed
		/// </summary>
		private void ProcessLF()
		{
			// Process new row
            if (++_Row >= buffer.Count)
			{
				buffer.Add(new StringBuilder(string.Empty));
				// always set current row as bottom of stack
				_Row = buffer.Count - 1;
				// trim the extra rows
				TrimRows();
				OnCursorMoved();
				CheckScroll();
			}
		}

		/// <summary>
		/// Process Carriage return
		/// </summary>
		private void ProcessCR()
		{
			_Column = 0;
			OnCursorMoved();
        }
		#endregion

		#region Class Protected Methods and events
		private void RefreshCurrentLine()
		{
			// Stop the update from occuring
			_IdleTimer.Change(Timeout.Infinite, Timeout.Infinite);
			_IdleTimerOn = false;
			// Get the updated rectangle region to repaint
			Rectangle r = new Rectangle(0, (_Row - _TopIndex) * _CharSize.Height, Width, _CharSize.Height);
			Invalidate(r);
		}

		/// <summary>
		/// Invalidate the specified line in the control region
		/// </summary>
		/// <param name="line"></param>
		private void InvalidateLine(int line)
		{
			if (line < 0 || line >= buffer.Count)
				return;
			// Unlike RefreshCurrentLine, this uses the buffer row index with no _TopIndex offset.
			Rectangle rct = new Rectangle(0, line * _CharSize.Height, Width, _CharSize.Height);
			this.Invalidate(rct);
		}

		/// <summary>
		/// Trim the rows to match MaxRow
		/// </summary>
		private void TrimRows()
		{
			BeginUpdate();
			// Drops rows from the top and moves the cursor up with them, so it stays on the same
			// text.
			while (_MaxRows < buffer.Count)
			{
				buffer.RemoveAt(0);
				_Row--;
			}
			// If the cursor's own row was dropped, it moves to the new first row with the column
			// clamped to that row's length.
			if (_Row < 0)
			{
				_Row = 0;
				string s;
				s = (buffer[0] as StringBuilder).ToString();
				_Column = (_Column > s.Length) ? s.Length : _Column;
				OnCursorMoved();
			}
			EndUpdate();
		}

		private void DrawBevel(Graphics g, Color light, Color dark)
		{
			Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
			// Width and height are reduced by 1 so the right and bottom lines fall inside the
			// control.
			if (r.Width <=2 || r.Height <= 2)
				return; // too small, not enough room to care
			using (Pen pen1 = new Pen(light), pen2 = new Pen(dark))
			{
				g.DrawLine(pen1, r.Right, r.Top, r.Right, r.Bottom);
				g.DrawLine(pen1, r.Right, r.Bottom, r.Left, r.Bottom);
				g.DrawLine(pen2, r.Right, r.Top, r.Left, r.Top);
				g.DrawLine(pen2, r.Left, r.Top, r.Left, r.Bottom);
			}
		}

		/// <summary>
		/// Override to create a border
		/// </summary>
		/// <param name="g"></param>
		protected void DrawBorder(Graphics g)
		{
			switch (_BorderStyle)
			{
				case BorderStyle.Fixed3D:
					DrawBevel(g, SystemColors.ControlLight, SystemColors.ControlDark);
					break;
				case BorderStyle.FixedSingle:
					DrawBevel(g, SystemColors.ControlDark, SystemColors.ControlDark);
					break;
			}
		}

		/// <summary>
		/// Draw the cursor
		/// </summary>
		/// <param name="g"></param>
		protected void DrawCaret(Graphics g)
		{
			char c;
			// On a character the caret is drawn as the inverted glyph; past the end of the line it
			// is a solid foreground block.
			if ((buffer[_Row] as StringBuilder).Length > _Column)
			{
				c = (buffer[_Row] as StringBuilder)[_Column];
				// invert foreground/background;
				g.DrawImage(_CharMap.Invert(c), ((_Column - _LeftIndex) * _CharSize.Width) + 2, (_Row - _TopIndex) * _CharSize.Height);
			}
			else
			{
				Rectangle r = new Rectangle((_Column - _LeftIndex) * _CharSize.Width + 2, (_Row - _TopIndex) * _CharSize.Height, _CharSize.Width,_CharSize.Height);
				g.FillRectangle(_ForeBrush, r);
			}
		}

		/// <summary>
		/// Sets the vertical scroll bar's value _and_ checks against minimum/maximum
		/// </summary>
		/// <param name="val"></param>
		protected void SetVScrollValue(int val)
		{
			// The upper clamp is applied first, so when Maximum is below _Rows the lower clamp
			// wins and the value ends at Minimum.
			if (val > _VScroll.Maximum - _Rows)
			{
				val = _VScroll.Maximum - _Rows;
			}
			if (val < _VScroll.Minimum)
			{
				val = _VScroll.Minimum;
			}
			_VScroll.Value = val;
		}
	
		/// <summary>
		/// Sets the Horizontal scroll bar's value _and_ checks against minimum/maximum
		/// </summary>
		/// <param name="val"></param>
		protected void SetHScrollValue(int val)
		{
			if (val < _HScroll.Minimum)
			{
				val = _HScroll.Minimum;
			}
			if (val > _HScroll.Maximum)
			{
				val = _HScroll.Maximum;
			}
			_HScroll.Value = val;
		}

		/// <summary>
		/// Refreshes the status of the scroll bars
		/// </summary>
		private void UpdateScrollBars()
		{
			switch (_VertScrollBarVisibility)
			{
				case ScrollBarVisibility.Enabled:
					_VScroll.Enabled = true;
					_VScroll.Visible = true;
					break;
				case ScrollBarVisibility.EnabledOnDemand:
					// Enabled and visibility depend on _MaxRows, the buffer limit, not on how many
					// rows are buffered now.
					_VScroll.Enabled = (_MaxRows > Rows);
					_VScroll.Visible = true;
					break;
				case ScrollBarVisibility.Hidden:
					_VScroll.Visible = false;
					_VScroll.Enabled = false;
					break;
				case ScrollBarVisibility.VisibleOnDemand:
					_VScroll.Visible = (_MaxRows > Rows);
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
					_HScroll.Enabled = (_MaxCols > _Columns);
					_HScroll.Visible = true;
					break;
				case ScrollBarVisibility.Hidden:
					_HScroll.Visible = false;
					_HScroll.Enabled = false;
					break;
				case ScrollBarVisibility.VisibleOnDemand:
					_HScroll.Visible = (_MaxCols > _Columns);
					_HScroll.Enabled = _HScroll.Visible;
					break;
			}
			// Resize scroll bars if they conflict with each other
			if (_HScroll.Visible && !_VScroll.Visible)
				_HScroll.Width = this.Width;
			else if (!_HScroll.Visible && _VScroll.Visible)
				_VScroll.Height = this.Height;
			else if (_HScroll.Visible && _VScroll.Visible) 
			{
				_VScroll.Height = this.Height - _VScroll.Width;
				_HScroll.Width = this.Width - _VScroll.Width;
			}
			// Visible rows and columns are recalculated from the pixel size after visibility
			// changes, e.g. 150 px high minus a 17 px bar over 13 px rows gives 10 rows.
			_Rows = (Height - ((_HScroll.Visible) ? _HScroll.Height : 0)) / _CharSize.Height;
			_Columns = (Width - ((_VScroll.Visible) ? _VScroll.Width : 0)) / _CharSize.Width;
		}

        #region OnMouseDown
        protected override void OnMouseDown(global::System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
        }
        #endregion

		/// <summary>
		/// Perform the painting
		/// </summary>
		/// <param name="pe"></param>
        protected override void OnPaint(PaintEventArgs pe)
        {
            // Check for update
            if (_InUpdate > 0)
            {
                return;
            }
            base.OnPaint(pe);
            // Init our control bitmap if needed
            if (controlBitmap == null)
            {
                this.controlBitmap = new Bitmap(Width, Height);
                this.controlGraphics = Graphics.FromImage(controlBitmap);
            }
            // fill the background
			Rectangle r = new Rectangle(0, 0, Width, Height);
			controlGraphics.FillRectangle(_BackBrush, r);
			if (_VScroll.Visible && _HScroll.Visible)
            {
                r = new Rectangle(_VScroll.Left, _VScroll.Bottom, _VScroll.Width, _HScroll.Height);
                controlGraphics.FillRectangle(_ControlBrush, r);
			}
            // determine end point
            int end = _TopIndex + _Rows;
            if (end > buffer.Count)
                end = buffer.Count;
            // start at given row, finish at 'pageSize'
            for (int row = _TopIndex; row < end; row++)
			{
				int y = (row - _TopIndex) * _CharSize.Height;
                StringBuilder rowBuffer = (StringBuilder)buffer[row];
				int length = rowBuffer.Length;
				// Characters start 2 pixels in from the left, matching the offset used by
				// DrawCaret.
				int x = 2; // start at 2 pixels
				char c;
				// start at start column
                for (int col = _LeftIndex; col < length; col++)
				{
					c = rowBuffer[col];
					controlGraphics.DrawImage(_CharMap[c], x, y);
					x += _CharSize.Width;
				}
			}
			if (_BlinkOn)
			{
                // draw the caret
                DrawCaret(controlGraphics);
            }
            // Draw the border
            DrawBorder(controlGraphics);
            // draw bitmap on main graphics
            pe.Graphics.DrawImage(controlBitmap, 0, 0);
        }
        #region OnPaintBackground
        /// <summary>
        /// The background is left unpainted here because OnPaint fills the whole area itself.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // prevent flicker
        }
        #endregion
		#endregion

		#region Class Public fields/properties/methods and events
		#region Font
		[Category("Appearance"),
		Description("Sets the terminal font."), 
		Browsable(true)] 
		public override Font Font
		{
			get { return base.Font; }
			set
			{
				base.Font = value;
				// Calculate new size of characters and re-show
				// the control with new values
				Graphics g = CreateGraphics();
				// Cell size is taken from a "W", then made 4 px narrower, so every character gets
				// that same fixed width.
				SizeF f = g.MeasureString("W", Font);
				_CharSize  = f.ToSize();
				// Reduce width by fraction for italic fonts
				_CharSize.Width -= 4;
				// update character map with new font
				if (_CharMap != null)
					_CharMap.Font = Font;
				// Set the height of the control for expected size
				if (_Rows != Height / _CharSize.Height)
                    Height = _Rows * _CharSize.Height;
                Invalidate();
            }
		}
		#endregion

        #region ForeColor
		[Category("Appearance"),
		Description("Sets the foreground color."), 
		Browsable(true)]
        public override global::System.Drawing.Color ForeColor
        {
            get
            {
                return base.ForeColor;
            }
            set
            {
                // A new brush is created on each set; the earlier one is not disposed here.
                _ForeBrush = new SolidBrush(value);
				base.ForeColor = value;
				if (_CharMap != null)
					_CharMap.ForeColor = ForeColor;
            }
        }
        #endregion

        #region BackColor
		[Category("Appearance"),
       Description("Sets the background color."),
		Browsable(true)]
        public override global::System.Drawing.Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                this._BackBrush = new SolidBrush(value);
                base.BackColor = value;
                if (_CharMap != null)
                    _CharMap.BackColor = BackColor;
            }
        }
        #endregion

		#region OnKeyPress
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			if (_Active && _Port != null && _Port.Open)
			{
				try
				{
					// The key goes to the port first; the local echo into the buffer happens only
					// when HalfDuplex is false. Port errors are swallowed, so a failed send is
					// silently dropped.
					_Port.Put(e.KeyChar);
					if (!_HalfDuplex)
						ProcessChar(e.KeyChar);
				}
				catch
				{
				}
			}
		}
		#endregion

		#region ProcessCmdKey
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Only key-down messages are handled. Arrow and page keys return true so they never
			// reach base handling; other keys fall through after EndUpdate.
			if (msg.Msg == WM_KEYDOWN || msg.Msg == WM_SYSKEYDOWN)
			{
				try
				{
					InvalidateLine(_Row);
					BeginUpdate();
					switch (keyData)
					{
						case Keys.Down: // cursor down
							// Row's setter ignores values outside the buffer, so moving down from
							// the last row has no effect.
							if (_Row < buffer.Count)
							{
								this.Row++;
								// Inc the scrollbar if row is no longer in view
								if (!RowInView(_Row))
									SetVScrollValue(_VScroll.Value + 1);
							}
							return true;
						case Keys.Up: // cursor up
							if (_Row > 0)
							{
								this.Row--;
								// Dec the scrollbar if row is no longer in view
								if (!RowInView(_Row))
									SetVScrollValue(_VScroll.Value - 1);
							}
							return true;
						case Keys.Left: // cursor left
							if (_Column > 0)
							{
								Column--;
							}
							else if (_Row > 0)
							{
								this.Row--;
                                // Move top index if the row has gone out of view
								if (!RowInView(_Row))
									_TopIndex--;
								// Move cursor to end of line
								this.Column = (buffer[_Row] as StringBuilder).Length - 1;
							}
							return true;
						case Keys.Right: // cursor right
							// At or past the last character, Right wraps to column 0 of the next
							// row; on the last row Row ignores the change but the column still
							// resets to 0.
							if (_Column >= (buffer[_Row] as StringBuilder).Length - 1)
							{
								this.Row++;
								// Move top index if the row has gone out of view
								if (!RowInView(_Row))
									_TopIndex++;
								this.Column = 0;
							}
							else
							{
								this.Column++;
							}
							return true;
						case Keys.PageDown: // Page down
							if (_Row < buffer.Count)
							{
								// Row ignores values beyond the buffer, so a page jump that would
								// overshoot leaves the cursor where it was.
								this.Row += _Rows;
							}
							if (!RowInView(_Row))
								SetVScrollValue(_VScroll.Value + _Rows);
							return true;
						case Keys.PageUp: // Page up
							if (_Row < buffer.Count)
							{
								this.Row -= _Rows;
								// Dec the scrollbar if row is no longer in view
								if (!RowInView(_Row))
									SetVScrollValue(_VScroll.Value - _Rows);
							}
							return true;
					}
				}
				finally
				{
					EndUpdate();
				}
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}
		#endregion

		#region OnGotFocus/OnLostFocus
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
		#endregion

        protected override void OnResize(EventArgs e)
        {
            // Dispose of the cached resources
            if (controlBitmap != null)
                controlBitmap.Dispose();
            // Both the bitmap and its Graphics are released here; OnPaint creates them again when
            // the bitmap is null.
            controlBitmap = null;
            if (controlGraphics != null)
                controlGraphics.Dispose();
            // guard against resize before initialize of scrollbars
            if ((_HScroll == null) || (_VScroll == null))
            {
                return;
            }
            _Rows = (Height - ((_HScroll.Visible) ? _HScroll.Height : 0)) / _CharSize.Height;
            _Columns = (Width - ((_VScroll.Visible) ? _VScroll.Width : 0)) / _CharSize.Width;
            _VScroll.Left = Width - _VScroll.Width;
            _VScroll.Height = this.Height - _HScroll.Height;
            _HScroll.Width = this.Width - _VScroll.Width;
            _HScroll.Top = this.Height - _HScroll.Height;
            CheckScroll();
            base.OnResize(e);

        }
        #region OnMouseWheel
        protected override void OnMouseWheel(global::System.Windows.Forms.MouseEventArgs e)
        {
			base.OnMouseWheel(e);
			// One wheel notch (delta 120) with 3 lines per notch moves 3 rows; scrolling up gives
			// a negative delta and so a smaller value.
			int newVal = _VScroll.Value + ((-e.Delta * SystemInformation.MouseWheelScrollLines) / 120);
			if (newVal > _VScroll.Maximum - _Rows)
			{
				newVal = _VScroll.Maximum - Rows;
			}
			SetVScrollValue(newVal);
        }
        #endregion

        #region Events

        private event EmulationHookEventHandler _EmulationHook;
        /// <summary>
        /// Occurs for each incoming character from the communications port
        /// to allow custom terminal emulation.
        /// </summary>
        [Description("Occurs for each incoming character from the communications port to allow custom terminal emulation.")]
        public event EmulationHookEventHandler EmulationHook
        {
            // Synchronized accessors lock on the instance while adding or removing handlers,
            // because the hook is raised from port data that may come in on another thread.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _EmulationHook += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _EmulationHook -= value;
            }
        }

        private event CursorMovedEventHandler _CursorMoved;
		/// <summary>
		/// Occurs when the cursor position changes.
		/// </summary>
		[Description("Occurs when the cursor position changes.")]
		public event CursorMovedEventHandler CursorMoved
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_CursorMoved += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_CursorMoved -= value;
			}
		}


        #endregion

        #region Text
        // Mask & Hide Text since Terminal will be bound to serial port and handel its own input/output
        [Browsable(false)]
        public override string Text
        {
            get
            {
                // Rows are joined with no line breaks between them.
                StringBuilder sb = new StringBuilder();
                foreach (StringBuilder s in buffer)
                    sb.Append(s);
                return sb.ToString();
            }
            set
            {
                // Setting Text clears the buffer and replays the string through the normal
                // character path, so CR and LF in the value move the cursor.
                Clear();
                Write(value);
            }
        }

        /// <summary>
        /// Text is rebuilt from the buffer, so it is never written to designer code.
        /// </summary>
        protected virtual bool ShouldSerializeText()
        {
            return false;
        }
        #endregion

		#region AutoScroll
		[Category("Terminal"),
		Browsable(true),
		DefaultValue(true),
		Description("Controls if the terminal will automatically scroll when new characters are displayed.")] 
		public bool AutoScroll
		{
			get { return _AutoScroll; }
			set
			{
				_AutoScroll = value;
			}
		}
		#endregion

		#region BorderStyle
        [Category("Display")]
        [Description("Gets or sets the border style of the terminal.")]
		[Browsable(true)]
        [DefaultValue(System.Windows.Forms.BorderStyle.Fixed3D)]
        public System.Windows.Forms.BorderStyle BorderStyle
        {
            get
            {
                return _BorderStyle;
            }
            set
            {
                if (value != _BorderStyle)
                {
                    _BorderStyle = value;
                    Invalidate();
                }
            }
        }
        #endregion

		#region HalfDuplex
		[Category("Terminal"),
		Browsable(true),
		DefaultValue(false),
		Description("Controls if data from the local keyboard is echoed back to the terminal.")] 
		public bool HalfDuplex
		{
			get { return _HalfDuplex; }
			set
			{
				_HalfDuplex = value;
			}
		}
		#endregion

		#region Active
		[Category("Terminal"),
		Browsable(true),
		DefaultValue(false),
		Description("Controls whether the terminal can process serial events.")] 
		public bool Active
		{
			get { return _Active; }
			set
			{
				_Active = value;
			}
		}

		#endregion

		#region BlinkRate
		/// <summary>
		/// Gets/sets the caret blink rate in milliseconds
		/// </summary>
		[Category("Terminal"),
		Browsable(true),
        DefaultValue(500),
        Description("Sets the cylce time (in milliseconds) for a blinking caret.")]
        public int BlinkRate
        {
            get
            {
                return _BlinkRate;
            }
            set
            {
                if (_BlinkRate != value)
                {
                    // Never go below the cBlinkRateMinimum
                    _BlinkRate = (value < cBlinkRateMinimum) ? cBlinkRateMinimum : value;
                    // Reset the timer accordingly
                    StartBlinkTimer();
                }
            }
		}
		#endregion

		#region MaxRows
		[Category("Terminal"),
		Browsable(true),
        Description("Sets the maximum length of the terminal buffer."),
        DefaultValue(24)]
		public int MaxRows
		{
			get
			{
				return _MaxRows;
			}
			set
			{
				_MaxRows = value;
			}
		}
		#endregion

		#region MaxCols
		[Category("Terminal"),
		Browsable(true),
        Description("Sets the maximum width of the terminal buffer."),
        DefaultValue(80)]
		public int MaxCols 
		{
			get
			{
				return _MaxCols;
			}
			set 
			{
				_MaxCols = value;
			}
		}
		#endregion

		#region Port
		[Category("Terminal"),
		Browsable(true),
		Description("Sets the port used by the terminal.")] 
		public IPort Port
		{
			get { return _Port; }
			set
			{
				// The handler is moved from the old port to the new one, so only one port's data
				// ever reaches the terminal.
				if (value != _Port)
				{
					// Remove the delegate if the port isn't null
					if (_Port != null)
					{
						_Port.DataAvail -= new DataAvailEventHandler(DataAvailHandler);
					}
					// Add in the delegate if the new value isn't null
					if (value != null)
					{
						value.DataAvail += new DataAvailEventHandler(DataAvailHandler);
					}
					_Port = value;
				}
			}
		}
		#endregion

		#region Row
		/// <summary>
		/// Gets/sets the row of the cursor
		/// </summary>
		[Browsable(false)] 
		public int Row
		{
			get { return _Row; }
			set
			{
                // Out-of-range rows are ignored rather than thrown, and the clamp below never
                // needs to cut the value down.
                if (value == _Row || value < 0 || value >= buffer.Count)
					return;
                // Blinking stops while the old row is repainted and the column is clamped to the
                // new row's length, then starts again.
                StopBlinkTimer(); // reset blink flag
                // Invalidate the current row to force a repaint
                InvalidateLine(_Row);
                // Reset row index
                _Row = (value < buffer.Count) ? value : buffer.Count;
                // Adjust column if it would result in left of the new row limit
                string s;
                s = (buffer[_Row] as StringBuilder).ToString();
                _Column = (_Column > s.Length) ? s.Length : _Column;
                // Raise the "cursor moved" event
                OnCursorMoved();
                StartBlinkTimer(); // re-start blink timer
            }
		}
		#endregion

		#region Column
		/// <summary>
		/// Gets/sets the column position of the cursor)
		/// </summary>
		[Browsable(false)] 
		public int Column
		{
			get { return _Column; }
			set
			{
				// Not range-checked; ProcessChar appends when the column is past the end of the
				// row.
				_Column = value;
				OnCursorMoved();
			}
		}
		#endregion

		#region TopIndex
		[Browsable(false)]
        public int TopIndex
        {
            get
            {
                return _TopIndex;
            }
            set
            {
                _TopIndex = value;
                Invalidate();
            }
		}		
		#endregion

		#region Columns
		[Category("Terminal"),
		Browsable(true),
        DefaultValue(80),
        Description("Sets the number of columns displayed in the terminal window.")]
        public int Columns
        {
            get
            {
                return _Columns;
            }
            set
            {
                if (value != _Columns)
                {
                    _Columns = value;
                    if (_Columns != Width / _CharSize.Width)
                    {
                        Width = _Columns * _CharSize.Width;
                    }
                    if (_HScroll != null)
                    {
                        _HScroll.Visible = (_MaxCols > _Columns);
                        _HScroll.LargeChange = _Columns;
                    }
                    Invalidate();
                }
            }
		}
		#endregion

		#region Rows
		[Category("Terminal"),
		Browsable(true),
        DefaultValue(24),
        Description("Sets the number of rows displayed in the terminal.")]
        public int Rows
        {
            get
            {
                return _Rows;
            }
            set
            {
                if (value != _Rows)
                {
                    _Rows = value;
                    if (_Rows != Height / _CharSize.Height)
                    {
                        Height = _Rows * _CharSize.Height;
                    }
                    if (_VScroll != null)
                        _VScroll.LargeChange = _Rows;
                    Invalidate();
                }
            }
		}
		#endregion

		#region HorzScrollBarVisibility
		[Category("Terminal"),
		Browsable(true),
        Description("Controls the display of the horizontal scroll bar.")]
        public ScrollBarVisibility HorzScrollBarVisibility
        {
            get
            {
                return _HorzScrollBarVisibility;
            }
            set
            {
                if (_HorzScrollBarVisibility != value)
                {
                    _HorzScrollBarVisibility = value;
                    HideCursor();
                    // Refresh the scrollbar layouts
                    UpdateScrollBars();
                    Invalidate();
                    // The condition reduces to Focused or not _HideCursorOnFocusLost.
                    if (Focused || (!Focused && !_HideCursorOnFocusLost))
                        ShowCursor();
                }
            }
		}
		#endregion

		#region VertScrollBarVisibility
		[Category("Terminal"),
		Browsable(true),
        Description("Controls the display of the vertical scroll bar.")]
        public ScrollBarVisibility VertScrollBarVisibility
        {
            get
            {
                return _VertScrollBarVisibility;
            }
            set
            {
                if (value != _VertScrollBarVisibility)
                {
                    _VertScrollBarVisibility = value;
                    HideCursor();
                    UpdateScrollBars();
                    Invalidate();
                    if (Focused || ((!Focused) && (!_HideCursorOnFocusLost)))
                        ShowCursor();
                }
            }
		}
		#endregion

		#region HideCusorOnFocusLost
		[Category("Terminal"),
		Browsable(true),
        DefaultValue(true),
        Description("Controls if the cursor is hidden when the terminal has lost focus.")]
        public bool HideCusorOnFocusLost
        {
            get
            {
                return _HideCursorOnFocusLost;
            }
            set
            {
                _HideCursorOnFocusLost = value;
                if (!Focused)
                {
                    if (value)
                    {
                        HideCursor();
                    }
                    else
                    {
                        ShowCursor();
                    }
                }
            }
        }
		#endregion

		#region NumLines
		[Browsable(false)]
		public int NumLines
		{
			get
			{
				return buffer.Count;
			}
		}
        #endregion
        
		#region Indexers
		/// <summary>
		/// String indexer in base 0 (by row)
		/// </summary>
		[Browsable(false)]
		public string this[int i]
		{
			get
			{
				if ((i < 0) || (i >= buffer.Count))
					throw new IndexOutOfRangeException();
				string s = (buffer[i] as StringBuilder).ToString();
				return s;
			}
			set 
			{
			    if ((i < 0) || (i >= buffer.Count))
			        throw new IndexOutOfRangeException();
                StringBuilder s = new StringBuilder(value);
                buffer[i] = s;
                Invalidate();
            }
		}

		/// <summary>
		/// Character indexer in base 0 (row/column)
		/// </summary>
        [Browsable(false)]
        public char this[int x, int y]
        {
            get
            {
                if ((x < 0) || (x >= buffer.Count))
                    throw new IndexOutOfRangeException();
                StringBuilder s = (StringBuilder)buffer[x];
                // The column limit is _Columns, the visible width, not _MaxCols; the getter reads
                // positions past the text as a space.
                if ((y < 0) || (y >= _Columns))
                    throw new IndexOutOfRangeException();
                return (y < s.Length) ? s[y] : ' ';
            }
            set
            {
                if ((x < 0) || (x >= buffer.Count))
                    throw new IndexOutOfRangeException();
                StringBuilder s = (StringBuilder)buffer[x];
                if ((y < 0) || (y >= _Columns))
                    throw new IndexOutOfRangeException();
                // StringBuilder's indexer throws when y is at or past the row's current length,
                // even if y is below _Columns.
                s[y] = value;
                Invalidate();
            }
        }
        #endregion

        #region Public functions

        /// <summary>
        /// Clears the terminal
        /// </summary>
        public void Clear()
        {
			buffer.Clear();
            buffer.Add(new StringBuilder());
            _Row = 0;
            _Column = 0;
            // Value is reset before Maximum, so it never lies above the new maximum of 1.
            if (_VScroll != null)
            {
                _VScroll.Value = 0;
                _VScroll.Maximum = buffer.Count;
            }
            OnCursorMoved();
            Invalidate(); // refresh region
        }

		/// <summary>
		/// Retrives a single line of the buffer
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		/// <remarks>line index is zero-based</remarks>
		public string GetLine(int index)
		{
			if (index > -1 && index < buffer.Count)
			{
				StringBuilder s = (StringBuilder)buffer[index];
				return s.ToString();
			}
			return string.Empty;
		}
		/// <summary>
		/// Write a character to the device
		/// </summary>
		/// <param name="c"></param>
		public void Write(char c)
		{
			Write(c.ToString());
		}

		/// <summary>
		/// Write a string to the device
		/// </summary>
		public void Write(string s)
		{
			byte[] bytes = Misc.StringToBytes(s);
			DataAvailEventArgs e = new DataAvailEventArgs(bytes, bytes.Length);
			DataAvailHandler(this, e);
		}

		/// <summary>
		/// Write an array of bytes to the device
		/// </summary>
		/// <param name="bytes"></param>
		public void Write(byte[] bytes)
		{
			DataAvailEventArgs e = new DataAvailEventArgs(bytes, bytes.Length);
			DataAvailHandler(this, e);
		}
		/// <summary>
		/// Write a byte to the device
		/// </summary>
		/// <param name="b"></param>
		public void Write(byte b)
		{
			byte[] bytes = new byte[1];
			bytes[0] = b;
			DataAvailEventArgs e = new DataAvailEventArgs(bytes, bytes.Length);
			DataAvailHandler(this, e);
		}
		/// <summary>
		/// Write a stream to the device
		/// </summary>
		/// <param name="stream"></param>
		public void Write(Stream stream)
		{
			// Reads the stream in 1024-byte blocks until Read returns 0; each block is handed on
			// whole, so a short final read of, say, 300 bytes still passes all 1024 array slots to
			// DataAvailHandler.
			int length;
			do
			{
				byte[] bytes = new byte[1024];
				length = stream.Read(bytes, 0, 1024);
				if (length == 0)
					return;
				if (length < 1024)
					Array.Copy(bytes, 0, bytes, 0, length);
				DataAvailEventArgs e = new DataAvailEventArgs(bytes, bytes.Length);
				DataAvailHandler(this, e);
			}
			while (length > 0);
		}

		/// <summary>
		/// Write a subset of an array of bytes to the device
		/// </summary>
		/// <param name="bytes"></param>
		/// <param name="index"></param>
		/// <param name="count"></param>
		public void Write(byte[] bytes, int index, int count)
		{
			// Sanity-check our parameters
			if (bytes.Length < index + count)
				count = bytes.Length - index;
			if (count > 0)
			{
				byte[] b = new byte[count];
				Array.Copy(bytes, index, b, 0, count);
				// The length passed here is the source array length, not count; DataAvailHandler
				// reads through e.Data(), so whatever that returns decides how many characters are
				// processed.
				DataAvailEventArgs e = new DataAvailEventArgs(b, bytes.Length);
				DataAvailHandler(this, e);
			}
		}

		/// <summary>
		/// Write a subset of an array of bytes to the device
		/// </summary>
		/// <param name="bytes"></param>
		/// <param name="index"></param>
		public void Write(byte[] bytes, int index)
		{
			if (index < bytes.Length)
			{
				byte[] b = new byte[bytes.Length - index];
				Array.Copy(bytes, index, b, 0, b.Length);
				DataAvailEventArgs e = new DataAvailEventArgs(b, bytes.Length);
				DataAvailHandler(this, e);
			}
		}

		/// <summary>
		/// Write a compound set of objects 
		/// </summary>
		/// <param name="o"></param>
		public void Write(params object[] o)
		{
			// Possible Arguments
			//	byte
			//	byte[]
			//	char
			//	char[]
			//	string
			//	stream
			//	CharConstant

			for (int i = 0; i < o.Length; i++)
			{
				if (o[i] is byte)
					Write((byte)o[i]);
				else if (o[i] is byte[])
					Write((byte[])o[i]);
				else if (o[i] is char)
					Write((char)o[i]);
				else if (o[i] is char[])
				{
					for (int j = 0; j < ((char[])o[i]).Length; j++)
					{
						// Each char is narrowed to a byte, so only its low 8 bits are written.
						Write((byte)((char[])o[i])[j]);
					}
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

		/// <summary>
		/// Write a string followed by a CR LF sequence
		/// </summary>
		public void WriteLine(string s)
		{
			// The CR LF pair moves the cursor to column 0 of a new row.
			Write(string.Format("{0}\r\n", s));
		}

		/// <summary>
		/// Returns whether the row is visible in the terminal
		/// </summary>
		/// <param name="row"></param>
		/// <returns></returns>
		public bool RowInView(int row)
		{
			// Get out the easy answer (visible)
			if ((row >= _TopIndex) && (!(row >= _TopIndex + _Rows)))
				return true;
			return false;
		}

		/// <summary>
		/// Begin an update
		/// </summary>
		public void BeginUpdate()
		{
			_InUpdate++;
		}

		/// <summary>
		/// Called when the update is complete
		/// </summary>
		public void EndUpdate()
		{
			// guard against enough calls to EndUpdate()
			_InUpdate--;
			// Extra EndUpdate calls cannot make the count negative, so later BeginUpdate calls
			// still suppress painting.
			if (_InUpdate < 0)
				_InUpdate = 0;
			Invalidate();
		}

		/// <summary>
		/// Hides the cursor from drawing
		/// </summary>
		public void HideCursor()
		{
			// Force blink-off
			_BlinkEnabled = false;
			// Reset the blink timer
			_BlinkTimer.Change(Timeout.Infinite, _BlinkRate);
			// Set active as bDisplayed (false)
			_BlinkOn = false;
			// Redraw the current line
			RefreshCurrentLine();
		}

		/// <summary>
		/// Shows the cursor on draw.
		/// </summary>
		/// <remarks>
		/// By default the cursor is shown, unless the terminal looses focus
		/// and HideOnLostFocus is set to true.
		/// </remarks>
		public void ShowCursor()
		{
			_BlinkEnabled = true;
			// Change(int dueTime, int period)
			// When a state object is NOT passed, the Change method must be passed
			// Timeout.Infinite instead of -1; they are both the same.
			_BlinkTimer.Change(0, _BlinkRate);
		}
		
		/// <summary>
		/// Returns a StringBuilder object at the specified index.
		/// </summary>
		public StringBuilder GetLineAsStringBuilder(int i)
		{
			if ((i < 0) || (i >= buffer.Count))
				throw new IndexOutOfRangeException();
			// Returns the live buffer row; edits to it change the display on the next repaint.
			StringBuilder sb = (StringBuilder)buffer[i];
			return sb;
		}
		
		/// <summary>
		/// Sets a StringBuilder value at the specified index
		/// </summary>
		public void SetLineAsStringBuilder(int i, StringBuilder sb)
		{
			if ((i < 0) || (i >= buffer.Count))
				throw new IndexOutOfRangeException();
			buffer[i] = sb;
			Invalidate();
		}

        #endregion
		#endregion
	}
}
