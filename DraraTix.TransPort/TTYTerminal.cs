 using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Summary description for TTYTerminal.
	/// </summary>
	public class TTYTerminal : TransPort.TransPortBaseControl, ITerminal
	{
		private const bool		cDefActive = false;
		private const bool		cDefHalfDuplex = false;
		private const int		cDefMaxRows = 24;
		private const int		cRowsMinimum = 10;
		private const int		cRowsMaximum = 1000;
		private const int		cDefMaxCols = 80;
		private const int		cColsMinimum = 10;
		private const int		cColsMaximum = 80;
		private const int		cDefBlinkRate = 500;
		private const int		cBlinkRateMinimum = 250;
		private const bool		cDefAutoScroll = true;

		private System.ComponentModel.Container components = null;
		
		private const string	CRLF = "\0x0D\0x0A";
		
		// Class properties
		private int				_BlinkRate					= cDefBlinkRate;
		private bool			_HalfDuplex					= cDefHalfDuplex;
		private bool			_Active						= cDefActive;
		private int				_MaxRows					= cRowsMaximum;
		private int				_MaxCols					= cDefMaxCols;
		private int				_Rows						= cDefMaxRows;
		private int				_Columns					= cDefMaxCols;
		private int				_Row;
		private int				_Column;
		private int				_TopIndex;
		private int				_LeftIndex;
		private bool			_AutoScroll					= cDefAutoScroll;
		private int				_InUpdate;
		private BorderStyle		_BorderStyle				= BorderStyle.Fixed3D;
		private bool			_HideCursorOnFocusLost		= true;

		private IPort			_Port;

		private ScrollBarVisibility	_HorzScrollBarVisibility = ScrollBarVisibility.Enabled;
		private ScrollBarVisibility	_VertScrollBarVisibility = ScrollBarVisibility.Enabled;

		private Size			_CharSize	= new Size(10, 10);

		private SolidBrush		_ControlBrush		= new SolidBrush(System.Drawing.SystemColors.Control);
		private SolidBrush		_ControlLightBrush	= new SolidBrush(System.Drawing.SystemColors.ControlLight);
		private SolidBrush		_ControlDarkBrush	= new SolidBrush(System.Drawing.SystemColors.ControlDark);

		/// <summary>
		/// The internal storage for the terminal.
		/// </summary>
		internal ArrayList buffer;

		/// <summary>
		/// Timer for handling the blinking caret.
		/// </summary>
		private System.Threading.Timer	_BlinkTimer;
		private TimerCallback			_BlinkTimerDelegate;
		internal bool					_BlinkOn					= false;
		private bool					_BlinkEnabled				= false;

		/// <summary>
		/// Timer for implictly displaying the text from the device connected.  There is no notification
		/// for the end of a stream (which would have been optimal), so a timer is used to update the 
		/// display so that the characters appear.
		/// </summary>
		private System.Threading.Timer	_IdleTimer;
		private TimerCallback			_IdleTimerDelegate;
		private bool					_IdleTimerOn				= false;

		private System.Windows.Forms.VScrollBar	_VScroll;
		private System.Windows.Forms.HScrollBar	_HScroll;

		private CharMap					_CharMap;
		private SolidBrush				_ForeBrush;
		private SolidBrush				_BackBrush;
		private Bitmap					controlBitmap;
		private Graphics				controlGraphics;

		public enum ScrollBarVisibility
		{
			Enabled,
			EnabledOnDemand,
			Hidden,
			VisibleOnDemand
		}

		public TTYTerminal()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// create the buffer and add the first line
			buffer			= new ArrayList();
			buffer.Add(new StringBuilder());

			// create the font
			this.Font		= new Font(FontFamily.GenericMonospace, 10);

			// allocate the delegates for the timers.
			this._BlinkTimerDelegate = new TimerCallback(BlinkTimer_Trigger);
			this._IdleTimerDelegate = new TimerCallback(IdleTimer_Trigger);

			// create the timers
			if (!this.DesignMode)
			{
				this._BlinkTimer = new System.Threading.Timer(_BlinkTimerDelegate, null, Timeout.Infinite, this._BlinkRate);
				this._IdleTimer	= new System.Threading.Timer(_IdleTimerDelegate, null, Timeout.Infinite, Timeout.Infinite);
			}

			// Set some defaults
			this.BackColor			= Color.Black;
			this.ForeColor			= Color.White;

			this._ForeBrush			= new SolidBrush(this.ForeColor);
			this._BackBrush			= new SolidBrush(this.BackColor);

			this.Width				= 200;
			this.Height				= 100;

			// Create scroll bars
			CreateScrollBars();

			// Create the CharMap.
			CreateCharMap();
		}

		/// <summary>
		/// Initializes and instance of the scroll bars.
		/// </summary>
		internal void CreateScrollBars()
		{
			// Create the vertical scroll bar
			this._VScroll				= new VScrollBar();
			this._VScroll.Minimum		= 0;
			this._VScroll.Maximum		= 1;
			this._VScroll.SmallChange	= 1;
			this._VScroll.LargeChange	= this._Rows;
			this._VScroll.Visible		= this._MaxRows > this._Rows;
			this._VScroll.Left			= this.Width - this._VScroll.Width;
			this._VScroll.Height		= this.Height - this._VScroll.Width;
			this._VScroll.ValueChanged	+= new EventHandler(ScrollValueChanged);

			Controls.Add(this._VScroll);

			// Create the horizontal scroll bar
			this._HScroll				= new HScrollBar();
			this._HScroll.Minimum		= 0;
			this._HScroll.Maximum		= this._MaxCols;
			this._HScroll.SmallChange	= 1;
			this._HScroll.LargeChange	= this._Columns;
			this._HScroll.Visible		= this._MaxCols > this._Columns;
			this._HScroll.Top			= this.Height - this._HScroll.Height;
			this._HScroll.Width			= this.Width - this._VScroll.Width;
			this._HScroll.ValueChanged	+= new EventHandler(ScrollValueChanged);

			Controls.Add(this._HScroll);

			this._VScroll.BringToFront();
			this._HScroll.BringToFront();

			UpdateScrollBars();
		}

		/// <summary>
		/// Allocates the CharMap class.  This class is used to hold bitmaps for
		/// all ASCII characters used with the current font and colors.
		/// </summary>
		internal void CreateCharMap()
		{
			this._CharMap = new CharMap(CreateGraphics(), this.Font, this.ForeColor, this.BackColor);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (this._VScroll != null)
				{
					this._VScroll.Dispose();
				}

				if (this._HScroll != null)
				{
					this._HScroll.Dispose();
				}

				if(components != null)
				{
					components.Dispose();
				}

				if (this._CharMap != null)
				{
					this._CharMap.ClearChars();
				}

				if (this.buffer != null)
				{
					this.buffer.Clear();
					this.buffer = null;
				}

				if (this._Port != null)
				{
					this._Port.DataAvail -= new DataAvailEventHandler(this.DataAvailHandler);
				}
			}
			base.Dispose( disposing );

			// The timers go last: destroying the handle of a focused terminal raises LostFocus,
			// whose HideCursor still uses them.
			if( disposing )
			{
				if (this._BlinkTimer != null)
				{
					this._BlinkTimer.Dispose();
				}

				if (this._IdleTimer != null)
				{
					this._IdleTimer.Dispose();
				}
			}
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~TTYTerminal()
		{
			this.Dispose(false);
		}

		/// <summary>
		/// Called by the port implicitly when data is available.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void DataAvailHandler(object sender, DataAvailEventArgs e)
		{
			// Port data arrives on the port's threads; the lines and scroll bars belong to the UI
			// thread, so the data is handed over to it in arrival order.
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new DataAvailEventHandler(this.DataAvailHandler), new object[] { sender, e });
				return;
			}

			// While inactive, incoming port data and every Write overload are discarded, because
			// all of them go through this handler.
			if (_Active)
			{
				byte[] bytes = e.Data();

				for (int i = 0; i < bytes.Length; i++)
				{
					// Handle control characters.
					this.OnEmulationHook((char) bytes[i]);
				}

				// The flag makes sure only one pending idle refresh exists per burst. The timer
				// fires once, 100 ms after the first chunk, and IdleTimer_Trigger clears the flag
				// so the next chunk can arm it again.
				if (!this._IdleTimerOn)
				{
					// Start the idle timer
					this._IdleTimerOn = true;
					this._IdleTimer.Change(100, Timeout.Infinite);
				}
			}
		}

		/// <summary>
		/// Raises the EmulationHook event
		/// </summary>
		public event EmulationHookEventHandler EmulationHook;

		/// <summary>
		/// Handles the raising of my emulation event.  Internally, this method
		/// calls ProcessChar.  This allows an external handler for my emulation
		/// event to implement special emulation by:
		///		Processing, then setting Handled to true.
		///		Substitution by setting ReplacementChars
		///		Never handling the event processing everything with ProcessChar.
		/// </summary>
		/// <param name="inChar"></param>
		protected virtual void OnEmulationHook(char inChar)
		{
			EmulationHookEventArgs e = new EmulationHookEventArgs(inChar);

			if (EmulationHook != null)
			{
				EmulationHook(this, e);

				// A handler that sets Handled takes over completely: neither the original
				// character nor any replacement characters are processed.
				if (e.Handled)
				{
					return;
				}
			}


			// ReplacementChars, when set, is used instead of the original character. An empty
			// array therefore drops the character.
			if (e.ReplacementChars == null)
			{
				// No replacements, process the character normally
				this.ProcessChar(inChar);
			}
			else
			{
				// Process all replacement characters
				for (int i = 0; i < e.ReplacementChars.Length; i++)
				{
					this.ProcessChar(e.ReplacementChars[i]);
				}
			}
		}

		/// <summary>
		/// Raises the CursorMoved event.
		/// </summary>
		public event CursorMovedEventHandler CursorMoved;

		protected virtual void OnCursorMoved()
		{
			CursorMovedEventArgs e = new CursorMovedEventArgs(this._Row, this._Column);

			if (CursorMoved != null)
			{
				CursorMoved(this, e);
			}
		}

		/// <summary>
		/// Called by the idle timer. Implicitly update to screen
		/// to create a socket output effect
		/// </summary>
		/// <param name="state"></param>
		private void IdleTimer_Trigger(object state)
		{
			this._IdleTimerOn = false;
			this.RefreshCurrentLine();
		}

		/// <summary>
		/// Called by the blink timer.  Implicitly blink the caret.
		/// </summary>
		/// <param name="state"></param>
		private void BlinkTimer_Trigger(object state)
		{
			if (this._Active)
			{
				this._BlinkOn = !this._BlinkOn;
				this.RefreshCurrentLine();
			}
			else
			{
				this._BlinkOn = false;
			}

		}

		/// <summary>
		/// Stops the blink timer and activity.
		/// </summary>
		private void StopBlinkTimer()
		{
			this._BlinkTimer.Change(Timeout.Infinite, this._BlinkRate);
			this._BlinkOn = false;
		}

		/// <summary>
		/// Starts the blink timer.
		/// </summary>
		private void StartBlinkTimer()
		{
			this._BlinkTimer.Change(this._BlinkEnabled ? 0 : Timeout.Infinite, this._BlinkRate);
		}

		/// <summary>
		/// Determines if the text needs to scroll with the following text
		/// or new text and setup all required scroll values.
		/// </summary>
		private void CheckScroll()
		{
			// The top row moves by at most one per call, which matches ProcessLF adding at most
			// one line per call. The check uses > rather than >=, so the cursor row may sit one
			// row past the visible rows before the view shifts.
			if (this._Row > this._TopIndex + this._Rows)
			{
				this._TopIndex++;
			}

			if (this.buffer.Count > this._VScroll.Maximum)
			{
				this._VScroll.Maximum = this.buffer.Count;
			}

			// Autoscroll to top of screen
			if (this._AutoScroll && this.buffer.Count > this._Rows)
			{
				// Move the v scroll bar to the bottom
				this.SetVScrollValue(this.buffer.Count - this._Rows);
			}

			// Update what we are going to scroll based on what is now visible.
			this.UpdateScrollBars();
		}

		private void ScrollValueChanged(object sender, System.EventArgs e)
		{
			// if the h scroll bar changed
			if (sender is HScrollBar)
			{
				this._LeftIndex = ((HScrollBar)sender).Value;

				this.Refresh();
				return;
			}

			// if the v scroll bar changed
			if (sender is VScrollBar)
			{
				// The top index is capped so that the last page never goes past VScroll.Maximum.
				// For example, with Maximum 30 and 10 rows, a value of 25 gives a TopIndex of 20;
				// with fewer lines than rows it stays at Minimum.
				if (((VScrollBar)sender).Value > this._VScroll.Maximum - this._Rows)
				{
					this._TopIndex = Math.Max(this._VScroll.Minimum, this._VScroll.Maximum - this._Rows);
				}
				else
				{
					this._TopIndex = ((VScrollBar)sender).Value;
				}
					
				this.Refresh();
				return;
			}
		}

		/// <summary>
		/// Processes the character and displays it.
		/// </summary>
		/// <param name="c"></param>
		private void ProcessChar(char c)
		{
			// Only BEL, BS, LF, CR and DEL have an effect. Every other control character,
			// including tab, vertical tab and form feed, is dropped without moving the cursor.
			if (c < 32 || c == 127)
			{
				switch (c)
				{
					case '\t': case '\v': case '\f':
					break;
					case (char) 7:
						ProcessBEL();
						break;
					case (char) 8:
						ProcessBS();
						break;
					case (char) 10:
						ProcessLF();
						break;
					case (char) 13:
						ProcessCR();
						break;
					case (char) 127:
						ProcessBS();
						break;
				}
			}
			else
			{
				StringBuilder sb = (this.buffer[this._Row] as StringBuilder);
				if (this._Column < sb.Length)
				{
					// Overwriting advances the column past the replaced character. Appending sets
					// the column to the line length, which may be more than one step when the
					// column was beyond the end.
					sb[_Column++] = c;
				}
				else
				{
					sb.Append(c);
					this._Column = sb.Length;
				}

				// Reaching MaxCols wraps to the start of a new line. LF is processed before CR, so
				// the cursor first moves down and then returns to column 0 on the new row.
				if (this._Column >= this._MaxCols)
				{
					ProcessLF();
					ProcessCR();
				}
				else
				{
					this.OnCursorMoved();
				}
			}
		}

		/// <summary>
		/// BS - Move the cursor back one character.
		/// </summary>
		private void ProcessBS()
		{
			if (this._Column > 0)
			{
				this._Column--;
			}
			else
			{
				if (this._Row > 0)
				{
					this.InvalidateLine(this._Row);

					this._Row--;
					// After backing onto the previous line, the column becomes that line's length
					// minus one, which is the last character. If that line is empty, the column
					// becomes 0.
					this._Column = Math.Max(0, (this.buffer[this._Row] as StringBuilder).Length - 1);
				}
			}

			this.OnCursorMoved();
		}

		private void ProcessBEL()
		{
		}

		/// <summary>
		/// LF - Start a new line of text.  If the current line is the
		/// last line in the buffer, we need to add another line with
		/// the delegated class.
		/// </summary>
		private void ProcessLF()
		{
			// The row is incremented before the test. When a line below already exists, the cursor
			// just moves onto it and no new line, trim or scroll happens; CursorMoved is not
			// raised in that case.
			if (++this._Row >= this.buffer.Count)
			{
				this.buffer.Add(new StringBuilder(String.Empty));

				this._Row = this.buffer.Count - 1;

				// Trimming must come after the add and after _Row is set to the last line, because
				// TrimRows lowers _Row once per removed line. For example, with MaxRows 1000 and
				// 1001 lines, one line goes and _Row drops from 1000 to 999.
				this.TrimRows();
				// CheckScroll runs after trimming, so VScroll.Maximum and TopIndex are based on
				// the final line count.
				this.OnCursorMoved();

				this.CheckScroll();
			}
		}

		/// <summary>
		/// CR - Return to position 1 on the current row.
		/// </summary>
		private void ProcessCR()
		{
			this._Column = 0;
			this.OnCursorMoved();
		}

		/// <summary>
		/// Refreshes only the line that is currently active.
		/// This is used instead of a full refresh when only
		/// the character at the current position has changed.
		/// </summary>
		private void RefreshCurrentLine()
		{
			// A call queued before Dispose can still run; the timers are gone by then.
			if (this.IsDisposed)
				return;

			// The idle and blink timers call this on pool threads.
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new MethodInvoker(this.RefreshCurrentLine));
				return;
			}

			// Any explicit line refresh also cancels a pending idle refresh, since this repaint
			// already shows the new characters.
			this._IdleTimer.Change(Timeout.Infinite, Timeout.Infinite);
			this._IdleTimerOn = false;

			// The rectangle is placed relative to TopIndex, so a cursor row scrolled out of view
			// gives a y outside the client area.
			Rectangle r	= new Rectangle(0, (this._Row - this._TopIndex) * this._CharSize.Height,
				this.Width, this._CharSize.Height);

			Invalidate(r);
		}

		/// <summary>
		/// Marks the specified line for invalidation on the next redraw.
		/// </summary>
		/// <param name="line"></param>
		private void InvalidateLine(int line)
		{
			if (line >= 0 && line < this.buffer.Count)
			{
				// Unlike RefreshCurrentLine, this y is not offset by TopIndex. It matches the
				// screen position only when TopIndex is 0.
				Rectangle	r	= new Rectangle(0, line * this._CharSize.Height,
					this.Width, this._CharSize.Height);

				Invalidate(r);
			}
		}
		/// <summary>
		/// Ensures that the number of rows in the terminal does not exceed
		/// the value of MaxRows.
		/// </summary>
		private void TrimRows()
		{
			// BeginUpdate suppresses painting while lines are being removed. EndUpdate then
			// invalidates the whole control once.
			this.BeginUpdate();

			// The oldest lines are dropped first. _Row is decremented once for each removed line
			// so that it still points at the same text.
			while (this._MaxRows < this.buffer.Count)
			{
				// First, delete the first line in the buffer
				this.buffer.RemoveAt(0);

				// Decrease the value of _Row
				this._Row--;
			}

			// _Row only goes negative when more lines were removed than the cursor was below the
			// top. The cursor is then clamped to the first line and its length.
			if (this._Row < 0)
			{
				// If the buffer is empty, start the cusor on the first line
				// as soon as data is written.
				this._Row = 0;

				// Verify that the cursor is not set past the end of the line.
				String	str = (this.buffer[0] as StringBuilder).ToString();
				this._Column = this._Column > str.Length ? str.Length : this._Column;

				this.OnCursorMoved();
			}

			this.EndUpdate();
		}

		// Drawing routintes
		private void DrawBevel(Graphics g, Color light, Color dark)
		{
			Rectangle rect = new Rectangle(0, 0, this.Width - 1, this.Height - 1);

			if (rect.Width > 2 && rect.Height > 2)
			{
				using (Pen lightPen = new Pen(light))
				{
					using (Pen darkPen = new Pen(dark))
					{
						g.DrawLine(lightPen, rect.Right, rect.Top, rect.Right, rect.Bottom);
						g.DrawLine(lightPen, rect.Right, rect.Bottom, rect.Left, rect.Bottom);

						g.DrawLine(darkPen, rect.Right, rect.Top, rect.Left, rect.Top);
						g.DrawLine(darkPen, rect.Left, rect.Top, rect.Left, rect.Bottom);
					}
				}
			}
		}

		protected void DrawBorder(Graphics g)
		{
			switch (this._BorderStyle)
			{
				case BorderStyle.Fixed3D:
					this.DrawBevel(g, SystemColors.ControlLight, SystemColors.ControlDark);
					break;
				case BorderStyle.FixedSingle:
					this.DrawBevel(g, SystemColors.ControlDark, SystemColors.ControlDark);
					break;
				case BorderStyle.None:
					break;
			}
		}

		protected void DrawCaret(Graphics g)
		{
			char	c;

			if (((StringBuilder) this.buffer[this._Row]).Length > this._Column)
			{
				c	= ((StringBuilder) this.buffer[this._Row])[this._Column];

				// When the cursor is over a character, the caret shows that character inverted.
				// Past the end of the line it is drawn as a solid block in the foreground color.
				g.DrawImage(this._CharMap.Invert(c), (this._Column - this._LeftIndex) * this._CharSize.Width + 2,
					(this._Row - this._TopIndex) * this._CharSize.Height);
			}
			else
			{
				Rectangle rc = new Rectangle((this._Column - this._LeftIndex) * this._CharSize.Width + 2, 
					    (this._Row - this._TopIndex) * this._CharSize.Height,
							this._CharSize.Width, this._CharSize.Height);
				
				g.FillRectangle(this._ForeBrush, rc);
			}
		}

		/// <summary>
		/// Called by implicit scroll actions.  Sets the _VScroll
		/// object's value.
		/// </summary>
		/// <param name="val"></param>
		protected void SetVScrollValue(int val)
		{
			// The value is clamped to Minimum..(Maximum - Rows). When Maximum is below Rows, the
			// lower bound wins and the value becomes Minimum.
			if (val > this._VScroll.Maximum - this._Rows)
				val = this._VScroll.Maximum - this._Rows;

			if (val < this._VScroll.Minimum)
				val = this._VScroll.Minimum;

			this._VScroll.Value = val;
		}

		/// <summary>
		/// Called by implicit scroll actions.  Sets the _HScroll
		/// object's value.
		/// </summary>
		/// <param name="val"></param>
		protected void SetHScrollValue(int val)
		{
			if (val < this._HScroll.Minimum)
				val = this._HScroll.Minimum;

			if (val > this._HScroll.Maximum)
				val = this._HScroll.Maximum;

			this._HScroll.Value = val;
		}

		/// <summary>
		/// Updates the state of the scroll bars
		/// </summary>
		private void UpdateScrollBars()
		{
			ScrollBarVisibility		Vt	= this._VertScrollBarVisibility;

			switch (Vt)
			{
				case ScrollBarVisibility.Enabled:
					this._VScroll.Enabled = true;
					this._VScroll.Visible = true;
					break;

				case ScrollBarVisibility.EnabledOnDemand:
					this._VScroll.Enabled = this._MaxRows > this._Rows;
					this._VScroll.Visible = true;
					break;

				case ScrollBarVisibility.Hidden:
					this._VScroll.Visible = false;
					this._VScroll.Enabled = false;
					break;

				case ScrollBarVisibility.VisibleOnDemand:
					this._VScroll.Visible = this._MaxRows > this._Rows;
					this._VScroll.Enabled = this._VScroll.Visible;
					break;
			}

			ScrollBarVisibility		Vh	= this._HorzScrollBarVisibility;

			switch (Vh)
			{
				case ScrollBarVisibility.Enabled:
					this._HScroll.Enabled = true;
					this._HScroll.Visible = true;
					break;

				case ScrollBarVisibility.EnabledOnDemand:
					this._HScroll.Enabled = this._MaxCols > this._Columns;
					this._HScroll.Visible = true;
					break;

				case ScrollBarVisibility.Hidden:
					this._HScroll.Visible = false;
					this._HScroll.Enabled = false;
					break;

				case ScrollBarVisibility.VisibleOnDemand:
					this._HScroll.Visible = this._MaxCols > this._Columns;
					this._HScroll.Enabled = this._HScroll.Visible;
					break;
			}
				
			if (this._HScroll.Visible && this._VScroll.Visible == false)
			{
				this._HScroll.Width = this.Width;
			}
			else if (this._HScroll.Visible == false && this._VScroll.Visible)
			{
				this._VScroll.Height = this.Height;
			}
			else if (this._HScroll.Visible && this._VScroll.Visible)
			{
				this._VScroll.Height = this.Height - this._VScroll.Width;
				this._HScroll.Width = this.Width - this._VScroll.Width;
			}

			// Rows and columns are recomputed from the client area left over once the visible
			// scroll bars are taken out. For example, a height of 100, a 16-pixel bar and 12-pixel
			// characters give 7 rows.
			this._Rows = (this.Height - (this._HScroll.Visible ? this._HScroll.Height : 0)) / this._CharSize.Height;
			this._Columns = (this.Width - (this._VScroll.Visible ? this._VScroll.Width : 0)) / this._CharSize.Width;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);

			this.Focus();
		}

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs pe)
		{
			
			// While BeginUpdate is outstanding, painting is skipped entirely and nothing reaches
			// the screen.
			if (_InUpdate > 0)
				return;

			base.OnPaint(pe);

			// The offscreen bitmap is created lazily and sized to the control. OnResize clears it
			// so that it is rebuilt at the new size here.
			if (this.controlBitmap == null)
			{
				this.controlBitmap		= new Bitmap(this.Width, this.Height);
				this.controlGraphics	= Graphics.FromImage(this.controlBitmap);
			}

			// Fill in the background.
			Rectangle	r	= new Rectangle(0, 0, this.Width, this.Height);

			this.controlGraphics.FillRectangle(this._BackBrush, r);

			if (this._VScroll.Visible && this._HScroll.Visible)
			{
				// This fills the corner square where both scroll bars meet with the control color.
				r	= new Rectangle(this._VScroll.Left, this._VScroll.Bottom,
					this._VScroll.Width, this._HScroll.Height);

				this.controlGraphics.FillRectangle(this._ControlBrush, r);
			}


			int			l	= this._TopIndex + this._Rows;
			if (l > this.buffer.Count)
				l = this.buffer.Count;

			StringBuilder	sb;

			for (int i = this._TopIndex; i < l; ++i)
			{
				int		y		= (i - this._TopIndex) * this._CharSize.Height;
				sb				= (StringBuilder) this.buffer[i];
				int				Len	= sb.Length;
				char			c;

				// Characters are drawn from LeftIndex onward, starting 2 pixels in from the left
				// edge. The same offset is used by DrawCaret so the caret lines up with the text.
				for (int j = this._LeftIndex, x = 2; j < Len; j++, x += this._CharSize.Width)
				{
					c = sb[j];
					this.controlGraphics.DrawImage(this._CharMap[c], x, y);
				}
			}

			// Draw the blinky - that thing that we type with
			if (this._BlinkOn)
				this.DrawCaret(this.controlGraphics);

			this.DrawBorder(this.controlGraphics);

			// Each frame is composed in the bitmap and copied in a single draw. Together with the
			// empty OnPaintBackground, this avoids flicker.
			pe.Graphics.DrawImage(this.controlBitmap, 0, 0);
		}

		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			// Prevent the control from drawing its background @ (0, 0), which is outside of the
			// bounds of our control.  Since we do all our painting into an offscreen bitmap and
			// then draw this into the real control, this only causes a flash.
		}

		#region Properties not exposed by the embedding environment

		public override System.Drawing.Font Font
		{
			get
			{
				return base.Font;
			}
			set
			{
				base.Font = value;

				// compute size of new _CharSize...
				Graphics g = this.CreateGraphics();

				// The cell size comes from measuring "W", on the assumption that the font is
				// monospaced. The width is then reduced by 2 pixels.
				SizeF size = g.MeasureString("W", this.Font);
				this._CharSize = size.ToSize();

				this._CharSize.Width -= 2;

				if (this._CharMap != null)
				{
					this._CharMap.Font = this.Font;
				}

				// When the current height does not hold a whole number of the current rows, the
				// control height is adjusted to Rows times the new character height.
				if(this._Rows != this.Height/this._CharSize.Height)
				{
					this.Height = this._Rows * this._CharSize.Height;
				}

				this.Invalidate();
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
				// A new brush is created on every set, and the old brush is not disposed here.
				this._ForeBrush		= new SolidBrush(value);
				base.ForeColor		= value;

				if (this._CharMap != null)
					this._CharMap.ForeColor = this.ForeColor;
			}
		}

		public override System.Drawing.Color BackColor 
		{
			get
			{
				return base.BackColor;
			}
			set
			{
				this._BackBrush		= new SolidBrush(value);

				base.BackColor		= value;

				if (this._CharMap != null)
					this._CharMap.BackColor = this.BackColor;
			}
		}

		protected override void OnKeyPress(System.Windows.Forms.KeyPressEventArgs e)
		{
			// Keys are sent only when the terminal is active and the port is open. In full duplex,
			// the key is also echoed locally.
			if (this._Active && this._Port != null && this._Port.Open)
			{
				try
				{
					this._Port.Put(e.KeyChar);

					if (!this._HalfDuplex)
					// Process this key, so that it will appear on the screen
						this.ProcessChar(e.KeyChar);
				}
				catch
				{
				}
			}
		}

		protected override void OnGotFocus(System.EventArgs e)
		{
			this.ShowCursor();

			base.OnGotFocus (e);
		}

		protected override void OnLostFocus(System.EventArgs e)
		{

			if (this._HideCursorOnFocusLost)
			{
				this.HideCursor();
			}

			base.OnLostFocus (e);
		}

		protected override void OnResize(System.EventArgs e)
		{
			// The bitmap must be released and set to null so OnPaint allocates one that matches
			// the new size. The graphics object is disposed but not set to null; it is replaced at
			// that same allocation.
			if (this.controlBitmap != null)
			{
				this.controlBitmap.Dispose();
			}
			this.controlBitmap = null;

			if (this.controlGraphics != null)
			{
				this.controlGraphics.Dispose();
			}

			// Resize can occur before CreateScrollBars has run, for example when the constructor
			// sets Width and Height. The layout below needs both bars, so it returns early in that
			// case.
			if (this._HScroll == null || this._VScroll == null)
			{
				return;
			}

			this._Rows = (this.Height - (this._HScroll.Visible ? this._HScroll.Height : 0)) / this._CharSize.Height;
			this._Columns = (this.Width - (this._VScroll.Visible ? this._VScroll.Width : 0)) / this._CharSize.Width;

			this._VScroll.Left = this.Width - this._VScroll.Width;
			this._VScroll.Height = this.Height - this._HScroll.Height;

			this._HScroll.Width = this.Width - this._VScroll.Width;
			this._HScroll.Top = this.Height - this._HScroll.Height;

			this.CheckScroll();

			base.OnResize(e);
		}
		#endregion

		#region properties that have relevance at design time

		public override string Text
		{
			get
			{
				StringBuilder		sb	= new System.Text.StringBuilder();
				
				// Lines are joined with no separator between them, so line breaks are not present
				// in the returned text.
				foreach (StringBuilder lineBuf in this.buffer)
				{
					sb.Append(lineBuf);
				}

				return sb.ToString();
			}
			set
			{
				// The setter is Clear followed by Write. Because Write goes through the data
				// handler, nothing is shown when Active is false.
				this.Clear();
				this.Write(value);
			}
		}

		protected virtual bool ShouldSerializeText()
		{
			return false;
		}

		[
			System.ComponentModel.DefaultValue(cDefAutoScroll),
		]
		public bool AutoScroll
		{
			get
			{
				return this._AutoScroll;
			}
			set
			{
				this._AutoScroll = value;
			}
		}

		[
			System.ComponentModel.DefaultValue(BorderStyle.Fixed3D)
		]
		public BorderStyle BorderStyle
		{
			get
			{
				return this._BorderStyle;
			}
			set
			{
				if (value != this._BorderStyle)
				{
					this._BorderStyle = value;
					this.Invalidate();
				}
			}
		}

		[DefaultValue(cDefHalfDuplex)]
		public bool HalfDuplex
		{
			get
			{
				return this._HalfDuplex;
			}
			set
			{
				this._HalfDuplex = value;
			}
		}


		[DefaultValue(cDefActive)]
		public bool Active
		{
			get
			{
				return this._Active;
			}
			set
			{
				this._Active = value;
			}
		}

		[
			System.ComponentModel.DefaultValue(cDefBlinkRate)
		]
		public int BlinkRate
		{
			get
			{
				return this._BlinkRate;
			}
			set
			{
				// Values under the minimum are raised to 250 ms. The timer is restarted at once,
				// but it only runs if the cursor is currently shown.
				if (this._BlinkRate != value)
				{
					// If the rate is too slow, use the minimum
					if (value < cBlinkRateMinimum)
					{
						this._BlinkRate = cBlinkRateMinimum;
					}
					else
					{
						this._BlinkRate = value;
					}

					// Restart the blink timer
					this.StartBlinkTimer();
				}
			}
		}

		/// <summary>
		/// Specifies the maximum number of rows that Terminal will buffer.
		/// </summary>
		[
			System.ComponentModel.DefaultValue(cDefMaxRows),
		]
		public int MaxRows
		{
			get
			{
				return this._MaxRows;
			}
			set
			{
				this._MaxRows = value;
			}
		}

		/// <summary>
		/// Specifies the maximum number of columns before a new line character is sent.
		/// </summary>
		[
			System.ComponentModel.DefaultValue(cDefMaxCols),
		]
		public int MaxCols
		{
			get
			{
				return this._MaxCols;
			}

			set
			{
				this._MaxCols	= value;
			}
		}

		#endregion
		#region Internal properties

		public IPort Port
		{
			get
			{
				return this._Port;
			}
			set
			{
				// The handler is moved from the old port to the new one, so only one port feeds
				// this terminal at a time.
				if (value != this._Port)
				{
					if (this._Port != null)
					{
						this._Port.DataAvail -= new DataAvailEventHandler(this.DataAvailHandler);
					}
					if (value != null)
					{
						value.DataAvail += new DataAvailEventHandler(this.DataAvailHandler);
					}

					this._Port = value;
				}
			}
		}

		/// <summary>
		/// Gets or Sets the current row (by index) in the buffer
		/// </summary>
		public int Row
		{
			get
			{
				return this._Row;
			}
			set
			{
				// No change?
				if (value == this._Row || value < 0 || value >= this.buffer.Count)
					return;

				// Update the blink state.
				this.StopBlinkTimer();

				// Clear the current _Row
				this.InvalidateLine(this._Row);

				// The range check above has already returned for any value outside
				// 0..buffer.Count-1, so this ternary always picks value.
				this._Row = value < this.buffer.Count ? value : this.buffer.Count;

				// Verify that the cursor is not set past the end of the line.
				String	str	= (this.buffer[this._Row] as StringBuilder).ToString();
				// The column is clamped to the new line's length so that the cursor is never past
				// the end of the text.
				this._Column = this._Column > str.Length ? str.Length : this._Column;

				// Update the caret on the screen
				this.OnCursorMoved();

				// Re-enable blink
				this.StartBlinkTimer();
			}
		}

		/// <summary>
		/// Gets or Sets the current column in the buffer
		/// </summary>
		public int Column
		{
			get
			{
				return this._Column;
			}
			set
			{
				// No range check is made here. ProcessChar appends when the column is at or past
				// the line length.
				this._Column = value;
				this.OnCursorMoved();
			}
		}

		/// <summary>
		/// Index of the top row
		/// </summary>
		public int TopIndex
		{
			get
			{
				return this._TopIndex;
			}
			set
			{
				this._TopIndex = value;
				this.Invalidate();
			}
		}
		#endregion

		#region Properties visible to embedding enviroment.

		[
			System.ComponentModel.DefaultValue(cDefMaxCols),
		]
		public int Columns
		{
			get
			{
				return this._Columns;
			}
			set
			{
				if (value != this._Columns)
				{
					this._Columns = value;

					// Changing Columns resizes the width to Columns times the character width when
					// they don't already agree.
					if(this._Columns != this.Width/this._CharSize.Width)
					{
						this.Width = this._Columns * this._CharSize.Width;
					}

					this._HScroll.Visible = this._MaxCols > this._Columns;
					this._HScroll.LargeChange = this._Columns;

					this.Invalidate();
				}
			}
		}

		[
			System.ComponentModel.DefaultValue(cDefMaxRows),
		]
		public int Rows
		{
			get
			{
				return this._Rows;
			}
			set
			{
				if (value != this._Rows)
				{
					this._Rows = value;

					if(this._Rows != this.Height/this._CharSize.Height)
					{
						this.Height = this._Rows * this._CharSize.Height;
					}

					this._VScroll.LargeChange = this._Rows;
					this.Invalidate();
				}
			}
		}

		[
			System.ComponentModel.DefaultValue(ScrollBarVisibility.Enabled)
		]
		public ScrollBarVisibility HorzScrollBarVisibility
		{
			get
			{
				return this._HorzScrollBarVisibility;
			}
			set
			{
				if (this._HorzScrollBarVisibility != value)
				{
					this._HorzScrollBarVisibility = value;
								
					// Handle requirement errors
					this.HideCursor();
					this.UpdateScrollBars();
					this.Invalidate();

					// This is equivalent to Focused || !HideCursorOnFocusLost. The cursor is shown
					// again only where focus rules allow it.
					if (this.Focused || (!this.Focused && !this._HideCursorOnFocusLost))
					{
						this.ShowCursor();
					}
				}
			}
		}

		[
			System.ComponentModel.DefaultValue(ScrollBarVisibility.Enabled)
		]
		public ScrollBarVisibility VertScrollBarVisibility
		{
			get
			{
				return this._VertScrollBarVisibility;
			}
			set
			{
				if (value != this._VertScrollBarVisibility)
				{
					this._VertScrollBarVisibility = value;
					
					// Handle requirement errors
					this.HideCursor();
					this.UpdateScrollBars();
					this.Invalidate();

					if (this.Focused || (!this.Focused && !this._HideCursorOnFocusLost))
					{
						this.ShowCursor();
					}
				}
			}
		}

		/// <summary>
		/// Hide the cursor when the focus leaves the terminal?
		/// </summary>
		[DefaultValue(true)]
		public bool HideCusorOnFocusLost
		{
			get
			{
				return this._HideCursorOnFocusLost;
			}
			set
			{
				this._HideCursorOnFocusLost = value;

				// When not focused, false hides the cursor and true shows it. That is the reverse
				// of the HideCursorOnFocusLost meaning used in OnLostFocus.
				if (!this.Focused)
				{
					if (value == false)
						this.HideCursor();
					else
						this.ShowCursor();
				}
			}
		}

		#endregion
		#region Public methods

		/// <summary>
		/// Returns the number of lines that currently
		/// exist in the terminal buffer.
		/// </summary>
		public int NumLines
		{
			get
			{
				return this.buffer.Count;
			}
		}

		/// <summary>
		/// Return a specified line.
		/// </summary>
		public string this[int i]
		{
			get
			{
				if( i < 0 || i >= this.buffer.Count)
				{
					throw new IndexOutOfRangeException();
				}

				string	rv	= ((StringBuilder) this.buffer[i]).ToString();

				return rv;
			}
			set
			{
				if( i < 0 || i >= this.buffer.Count)
				{
					throw new IndexOutOfRangeException();
				}

				StringBuilder	sb	= new StringBuilder(value);
				// The replacement line is not clamped to MaxCols, and the cursor column is not
				// adjusted.
				this.buffer[i]		= sb;

				this.Invalidate();
			}
		}

		/// <summary>
		/// get/set individual character
		/// </summary>
		public char this[int x, int y]
		{
			get
			{
				if (x < 0 || x >= this.buffer.Count)
				{
					throw new IndexOutOfRangeException();
				}

				StringBuilder	sb	= (StringBuilder) this.buffer[x];

				// x selects the line and y the column. The column must be below Columns. Reading
				// past the end of a line returns a space.
				if (y < 0 || y >= this._Columns)
				{
					throw new IndexOutOfRangeException();
				}

				if (y < sb.Length)
					return sb[y];

				return ' ';
			}
			set
			{
				if (x < 0 || x >= this.buffer.Count)
				{
					throw new IndexOutOfRangeException();
				}

				StringBuilder	sb	= (StringBuilder) this.buffer[x];

				if (y < 0 || y >= this._Columns)
				{
					throw new IndexOutOfRangeException();
				}

				// Setting beyond the line's current length first pads the line with spaces up to
				// y, matching what the getter returns there.
				if (y >= sb.Length)
					sb.Append(' ', y - sb.Length + 1);
				sb[y]	= value;

				this.Invalidate();
			}
		}

		public void Clear()
		{
			this.buffer.Clear();
			this.buffer.Add(new StringBuilder());

			this._Row = 0;
			this._Column = 0;
			// The value is reset before Maximum is lowered to 1. TopIndex is changed only through
			// ScrollValueChanged.
			this._VScroll.Value = 0;
			this._VScroll.Maximum = this.buffer.Count;

			this.OnCursorMoved();
			this.Invalidate();
		}

		public string GetLine(int index)
		{
			if (index > -1 && index < this.buffer.Count)
			{
				StringBuilder		sb	= (StringBuilder) this.buffer[index];

				return sb.ToString();
			}

			return string.Empty;
		}

		public void Write(char c)
		{
			this.Write(c.ToString());
		}

		public void Write(string s)
		{
			byte[]				bytes	= Misc.StringToBytes(s);
			DataAvailEventArgs	dae		= new DataAvailEventArgs(bytes, bytes.Length);

			this.DataAvailHandler(this, dae);
		}

		public void Write(byte[] bytes)
		{
			DataAvailEventArgs	dae		= new DataAvailEventArgs(bytes, bytes.Length);

			this.DataAvailHandler(this, dae);
		}
		
		public void Write(byte b)
		{
			byte[]				ba		= new byte[1];

			ba[0] = b;

			DataAvailEventArgs	dae		= new DataAvailEventArgs(ba, ba.Length);

			this.DataAvailHandler(this, dae);
		}

		/// <summary>
		/// Write one or several bytes to the terminal.
		/// </summary>
		/// <param name="stream"></param>
		public void Write(Stream stream)
		{
			int				count;
			byte[]			bytes;
			DataAvailEventArgs	dae;

			do
			{
				bytes	= new byte[1024];
				// Reads continue in 1024-byte blocks until Read returns 0. Each block is processed
				// as it arrives, and a short block is copied so only the bytes actually read are
				// handled.
				count	= stream.Read(bytes, 0, 1024);

				if (count == 0)
				{
					// End of stream
					return;
				}
				else if (count < 1024)
				{
					// Reduce buffer to size felt in the stream.
					byte[]	temp	= new byte[count];
					Array.Copy(bytes, 0, temp, 0, count);
					bytes	= temp;
				}

				dae		= new DataAvailEventArgs(bytes, bytes.Length);
				
				this.DataAvailHandler(this, dae);

			} while (count > 0);
		}

		/// <summary>
		/// Write to the terminal using the specified byte array.
		/// </summary>
		/// <param name="bytes"></param>
		/// <param name="index"></param>
		/// <param name="count"></param>
		public void Write(byte[] bytes, int index, int count)
		{
			// Ensure that the sent data will fit.
			if (bytes.Length < (index + count))
			{
				// The count is trimmed so the copy stops at the end of the array. A count of zero
				// or less writes nothing.
				count = bytes.Length - index;
			}

			if (count > 0)
			{
				byte[]				temp	= new byte[count];
				DataAvailEventArgs	dae;

				Array.Copy(bytes, index, temp, 0, count);
			
				// The second argument is the length of the whole source array, not of temp.
				// DataAvailHandler loops over the array returned by e.Data(), so the characters
				// processed depend on what DataAvailEventArgs does with that length.
				dae		= new DataAvailEventArgs(temp, bytes.Length);

				this.DataAvailHandler(this, dae);
			}
		}

		/// <summary>
		/// Write to the terminal using the specified byte array.
		/// </summary>
		/// <param name="bytes"></param>
		/// <param name="index"></param>
		public void Write(byte[] bytes, int index)
		{
			if (index < bytes.Length)
			{
				byte[]				temp	= new byte[bytes.Length - index];
				DataAvailEventArgs	dae;

				Array.Copy(bytes, index, temp, 0, temp.Length);
			
				// The second argument is the length of the whole source array, not of temp, as in
				// the three-argument overload.
				dae		= new DataAvailEventArgs(temp, bytes.Length);
			
				this.DataAvailHandler(this, dae);
			}
		}

		public void Write(params object[] o)
		{
			for (int i = 0; i < o.Length; i++)
			{
				if (o[i] is byte)
				{
					this.Write((byte)o[i]);
				}
				else if (o[i] is byte[])
				{
					this.Write((byte[])o[i]);
				}
				else if ( o[i] is char)
				{
					this.Write((char)o[i]);
				}
				else if (o[i] is char[])
				{
					for (int j = 0; j < ((char[])o[i]).Length; j++)
					{
						// Each char is cast straight to byte, so only the low 8 bits of each char
						// are written.
						this.Write((byte) ((char[]) o[i])[j]);
					}
				}
				else if (o[i] is string)
				{
					this.Write((string)o[i]);
				}
				else if (o[i] is Stream)
				{
					this.Write((Stream) o[i]);
				}
				else if (o[i] is CharConstant)
				{
					this.Write((byte)(CharConstant)o[i]);
				}
				else
				{
					throw new ArgumentException("Invalid type for Write");
				}
			}
		}

		public void WriteLine(string s)
		{
			// A CR LF is appended. Through ProcessChar this moves the cursor to the start of the
			// next line.
			this.Write(string.Format("{0}\r\n", s));
		}

		/// <summary>
		/// Is the row specified in view by the user(ie. not scrolled off the bottom or top)?
		/// </summary>
		/// <param name="row"></param>
		/// <returns></returns>
		public bool RowInView(int row)
		{
			// The visible rows are TopIndex to TopIndex + Rows - 1.
			if (row < this._TopIndex || row >= this._TopIndex + this._Rows)
				return false;

			return true;
		}

		public void BeginUpdate()
		{
			++this._InUpdate;
		}

		public void EndUpdate()
		{
			// Unbalanced EndUpdate calls are clamped at zero and still invalidate the control.
			--this._InUpdate;

			if (this._InUpdate < 0)
				this._InUpdate = 0;

			this.Invalidate();
		}

		public void HideCursor()
		{
			this._BlinkEnabled = false;
			this._BlinkTimer.Change(Timeout.Infinite, this._BlinkRate);
			this._BlinkOn = false;
			this.RefreshCurrentLine();
		}

		public void ShowCursor()
		{
			this._BlinkEnabled = true;
			// A due time of 0 makes the first toggle happen right away rather than after one
			// interval.
			this._BlinkTimer.Change(0, this._BlinkRate);
		}

		/// <summary>
		/// Gets the value of the specified line as a StringBuilder.  Please
		/// use with care since it exposes the internals of Terminal, which is NOT
		/// thread safe.
		/// </summary>
		/// <param name="i"></param>
		/// <returns></returns>
		public StringBuilder GetLineAsStringBuilder(int i)
		{
			if(i < 0 || i >= this.buffer.Count)
			{
				throw new IndexOutOfRangeException();
			}

			// The live builder is returned, so changes the caller makes alter the buffer without
			// any repaint.
			StringBuilder	sb = (StringBuilder) this.buffer[i];

			return sb;
		}
	
		/// <summary>
		/// Sets the specified StringBuilder at the specified line number.  Please
		/// use with care since it exposes the internals of Terminal, which is NOT thread safe.
		/// </summary>
		/// <param name="i"></param>
		/// <param name="sb"></param>
		public void SetLineAsStringBuilder(int i, StringBuilder sb)
		{
			if(i < 0 || i >= this.buffer.Count)
			{
				throw new IndexOutOfRangeException();
			}

			// The builder is stored as given, so later changes the caller makes to it show up in
			// the terminal.
			this.buffer[i]	= sb;

			this.Invalidate();
		}
		#endregion
	}
}
