using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Provides support for rudimentary terminal emulation to your TransPort
	/// enabled application.
	/// </summary>
	[Serializable, ToolboxItem(true), ToolboxBitmap(typeof(TTYTerminal))]
	public class TTYTerminal : TransPortBaseControl, ITerminal
	{
		#region Constants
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
		#endregion

		/// <summary>
		/// Allows configuration over the scroll bar display mode.
		/// </summary>
		public enum ScrollBarVisibility
		{
			/// <summary>
			/// Scroll bar is always active.
			/// </summary>
			Enabled, 
			/// <summary>
			/// Scroll bar becomes active when lines in the Terminal's buffer exceed the size determined by the Rows property.
			/// </summary>
			EnabledOnDemand,
			/// <summary>
			/// Scroll bar is never visible or active.
			/// </summary>
			Hidden,
			/// <summary>
			/// Scroll bar becomes visible when lines in the buffer exceed the size determined by the Rows property.
			/// </summary>
			VisibleOnDemand
		}

		#region Design Time Support
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		[DesignOnly(true)] public override ISite Site 
		{ 
			get { return base.Site; } 
			set 
			{ 
				base.Site = value; 
				// At design time, a port already on the form is picked up automatically when the
				// control is sited, unless a Port is already set.
				if ((base.Site != null) && DesignMode && Port == null)
					Port = Misc.FindPort(Site.Container);
			} 
		}
		#endregion

		#region Private Declarations
		private bool _HalfDuplex = false;
		private bool _Active = false;
		private int _BlinkRate = cDefBlinkRate;
		private int _MaxRows = cDefMaxRows;
		private int _MaxCols = cDefMaxCols;
		private IPort _Port = null;
		private int _Rows = cDefMaxRows;
		private int _Columns = cDefMaxCols;
		private bool _AutoScroll = cDefAutoScroll;
		private int _Row = 0;
		private int _Column = 0;
		private int _TopIndex = 0;
		private int _LeftIndex = 0;
		private int _InUpdate = 0;
		private BorderStyle _BorderStyle = BorderStyle.Fixed3D;
		private ScrollBarVisibility _HorzScrollBarVisibility = ScrollBarVisibility.Enabled;
		private ScrollBarVisibility _VertScrollBarVisibility = ScrollBarVisibility.Enabled;
		private bool _HideCursorOnFocusLost = true;
		internal ArrayList buffer = null;
		private System.Threading.Timer _BlinkTimer = null;
		private TimerCallback _BlinkTimerDelegate = null;
		internal bool _BlinkOn = false;
		private bool _BlinkEnabled = false;
		private System.Threading.Timer _IdleTimer = null;
		private TimerCallback _IdleTimerDelegate = null;
		private bool _IdleTimerOn = false;
		private Size _CharSize;
		private VScrollBar _VScroll = null;
		private HScrollBar _HScroll = null;
		private CharMap _CharMap = null;
		private SolidBrush _ControlBrush = new SolidBrush(SystemColors.Control);
		private SolidBrush _ControlLightBrush = new SolidBrush(SystemColors.ControlLight);
		private SolidBrush _ControlDarkBrush = new SolidBrush(SystemColors.ControlDark);
		private SolidBrush _ForeBrush = new SolidBrush(SystemColors.ControlText);
		private SolidBrush _BackBrush = new SolidBrush(SystemColors.Window);
		private Bitmap controlBitmap = null;
		private Graphics controlGraphics = null;
		#endregion

		/// <summary>
		/// Initialize the TTY terminal control.
		/// </summary>
		public TTYTerminal()
		{
		}
		void
		InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		protected override void
		Dispose(bool disposing)
		{
			if (disposing)
			{
				//	Dispose of scroll bars
				if (null != _VScroll)
					_VScroll.Dispose();
				if (null != _HScroll)
					_HScroll.Dispose();

				if (components != null)
					components.Dispose();

				//	kill off the chars
				if (_CharMap != null)
					_CharMap.ClearChars();

				if (buffer != null)
				{
					buffer.Clear();
					buffer = null;
				}

				//	stop receiving port data
				if (_Port != null)
					_Port.DataAvail -= new DataAvailEventHandler(DataAvailHandler);
			}
			base.Dispose(disposing);
			if (disposing)
			{
				//	stop the blink and idle timers
				if (_BlinkTimer != null)
					_BlinkTimer.Dispose();
				if (_IdleTimer != null)
					_IdleTimer.Dispose();
			}
		}
		~TTYTerminal()
		{
			//	dispose of unmanaged resources
			Dispose();
		}

		#region Events
		[Description("Occurs for each incoming character from the communications port to allow custom terminal emulation.")]
		public event EmulationHookEventHandler EmulationHook;
		[Description("Occurs when the cursor position changes.")]
		public event CursorMovedEventHandler CursorMoved;
		#endregion

		#region Properties
		protected override Size DefaultSize { get { return new Size (200, 150); } }
		internal void CreateScrollBars()
		{
			//	Create the vertical scroll bar
			_VScroll = new VScrollBar();
			_VScroll.Minimum = 0;
			_VScroll.Maximum = 1;
			_VScroll.SmallChange = 1;
			_VScroll.LargeChange = _Rows;
			_VScroll.Visible = MaxRows > _Rows;
			_VScroll.Left = Width - _VScroll.Width;
			_VScroll.Height = Height - _VScroll.Width;		//	initially avoid overlapping the
															//	horizontal scroll bar
			_VScroll.ValueChanged += new EventHandler(ScrollValueChanged);
			Controls.Add (_VScroll);

			//	Create the horizontal scroll bar
			_HScroll = new HScrollBar();
			_HScroll.Minimum = 0;
			_HScroll.Maximum = _MaxCols;
			_HScroll.SmallChange = 1;
			_HScroll.LargeChange = _Columns;
			_HScroll.Visible = MaxCols > _Columns;
			_HScroll.Top = Height - _HScroll.Height;
			_HScroll.Width = Width - _VScroll.Width;
			_HScroll.ValueChanged += new EventHandler(ScrollValueChanged);
			Controls.Add (_HScroll);

			//	Z - Order these guys in case the terminal coordinates are wrong
			_VScroll.BringToFront();
			_HScroll.BringToFront();

			UpdateScrollBars();
		}
		internal void CreateCharMap()
		{
			//	create a new charmap
			_CharMap = new CharMap (this.CreateGraphics(), Font, ForeColor, BackColor);
		}
		/// <summary>
		/// All incoming data, from the port or from the Write overloads, passes through here. Each
		/// byte is cast straight to a char, so byte 0xE9 becomes U+00E9 with no encoding step.
		/// </summary>
		private void DataAvailHandler(object sender, DataAvailEventArgs e)
		{
			// While inactive, data is dropped rather than queued, and this includes text passed to
			// Write and the Text setter.
			if (!Active)
				return;

			byte[] theData = e.Data();
			//	Process each char we get in from the port
			for (int i = 0; i < theData.Length; i++)
				OnEmulationHook ((char) theData[i]);

			//	determine if we need to redraw changes line.
			if (!_IdleTimerOn)
			{
				_IdleTimerOn = true;
				// Arms a single-shot 100 ms redraw, so a burst of incoming data causes one line
				// refresh instead of one per character. _IdleTimerOn keeps later chunks from
				// pushing the deadline back.
				_IdleTimer.Change(100, Timeout.Infinite);
			}
		}
		[Description("Sets the terminal font.")]
		[Category("Appearance")]
		[Browsable(true)]
		public override Font Font
		{
			get { return base.Font; }
			set
			{
				//	update the value
				base.Font = value;

				//	calculate new size based upon this font
				Graphics g = CreateGraphics();
				// Width shrinks by 4 pixels after measuring "W", because MeasureString pads the
				// string. Every later column count (Width/_CharSize.Width) depends on this
				// adjusted width.
				SizeF theSize = g.MeasureString("W", Font);
				_CharSize = theSize.ToSize();
				_CharSize.Width -= 4;

				//	tell the charmap about it.
				if (_CharMap != null)
					_CharMap.Font = Font;

				//	adjust terminal display
				if (_Rows != Height/_CharSize.Height)
					Height = _Rows * _CharSize.Height;

				Invalidate();
			}
		}
		[Category("Appearance")]
		[Description("Sets the foreground color.")]
		[Browsable(true)]
		public override Color ForeColor { 
			get {return base.ForeColor; } 
			set { 
				_ForeBrush = new SolidBrush(value); 
				base.ForeColor = value; 
				if (_CharMap != null)
					_CharMap.ForeColor = ForeColor;
			} 
		}
		[Category("Appearance")]
		[Description("Sets the background color.")]
		[Browsable(true)]
		public override Color BackColor {
			get { return base.BackColor; }
			set { 
				_BackBrush = new SolidBrush(value); 
				base.BackColor = value; 
				if (_CharMap != null)
					_CharMap.BackColor = BackColor;
			}
		}
		[Browsable(false)] public override string Text { 
			get 
			{ 
				StringBuilder s = new StringBuilder(); 
				foreach (StringBuilder sb in buffer) 
					s.Append (sb);
				return s.ToString(); 
			} 
			set 
			{ 
				// Clear followed by Write means the setter only shows text while Active is true,
				// because Write goes through the data handler.
				Clear(); 
				Write (value);
			} 
		}
		protected virtual bool ShouldSerializeText() { return false; }
		[Category("Terminal")]
		[Description("Controls if the terminal will automatically scroll when new characters are displayed.")]
		[Browsable(true)]
		[DefaultValue(cDefAutoScroll)]
		public bool AutoScroll
		{
			get { return _AutoScroll; }
			set { _AutoScroll = value; }
		}
		[Category("Display")]
		[Description("Gets or sets the border style of the terminal.")]
		[Browsable(true)]
		[DefaultValue(BorderStyle.Fixed3D)]
		public BorderStyle BorderStyle
		{
			get { return _BorderStyle; }
			set 
			{ 
				if (value != _BorderStyle)
				{
					_BorderStyle = value;
					Invalidate();
				}
			}
		}
		[Category("Terminal")]
		[Description("Controls if data from the local keyboard is echoed back to the terminal.")]
		[Browsable(true)]
		[DefaultValue(cDefHalfDuplex)]
		public bool HalfDuplex
		{
			get { return _HalfDuplex; }
			set { _HalfDuplex = value; }
		}
		[Category("Terminal")]
		[Description("Controls whether the terminal can process serial events.")]
		[Browsable(true)]
		[DefaultValue(cDefActive)]
		public bool Active
		{
			get { return _Active; }
			set { _Active = value; }
		}
		[Category("Terminal")]
		[Description("Sets the cylce time (in milliseconds) for a blinking caret.")]
		[Browsable(true)]
		[DefaultValue(cDefBlinkRate)]
		public int BlinkRate
		{
			get { return _BlinkRate; }
			set 
			{
				if (_BlinkRate == value)
					return;

				if (value < cBlinkRateMinimum)
					_BlinkRate = cBlinkRateMinimum;
				else
					_BlinkRate = value;

				//	restart the blink timer so that the new rate takes effect
				StartBlinkTimer();
			}
		}
		[Category("Terminal")]
		[Description("Sets the maximum length of the terminal buffer.")]
		[Browsable(true)]
		[DefaultValue(cDefMaxRows)]
		public int MaxRows
		{
			get { return _MaxRows; }
			set { _MaxRows = value; }
		}
		[Category("Terminal")]
		[Description("Sets the maximum width of the terminal buffer.")]
		[Browsable(true)]
		[DefaultValue(cDefMaxCols)]
		public int MaxCols
		{
			get { return _MaxCols; }
			set { _MaxCols = value; }
		}
		[Category("Terminal")]
		[Description("Sets the port used by the terminal.")]
		[Browsable(true)]
		public IPort Port
		{
			get { return _Port; }
			set
			{
				if (value == _Port)
					return;
				if (_Port != null)
					_Port.DataAvail -= new DataAvailEventHandler(DataAvailHandler);
				if (value != null)
					value.DataAvail += new DataAvailEventHandler(DataAvailHandler);
				_Port = value;
			}
		}
		/// <summary>
		/// Out-of-range values are ignored without an error. Moving the row clamps the column to
		/// the new line's length and restarts the blink so the caret is drawn at once.
		/// </summary>
		[Browsable(false)] public int Row
		{
			get { return _Row; }
			set
			{
				if (value == _Row)
					return;
				// Because the guard rejects any value at or beyond buffer.Count, the later
				// comparison against buffer.Count always keeps the value.
				if (value < 0 || value >= buffer.Count)
					return;
				StopBlinkTimer();
				InvalidateLine (_Row);
				_Row = value < buffer.Count ? value : buffer.Count;
				string s = (buffer[_Row] as StringBuilder).ToString();
				_Column = (_Column > s.Length) ? s.Length : _Column;
				OnCursorMoved();
				StartBlinkTimer();
			}
		}
		[Browsable(false)] public int Column
		{
			get { return _Column; }
			set	
			{
				_Column = value; 
				OnCursorMoved();
			}
		}
		[Browsable(false)] public int TopIndex
		{
			get { return _TopIndex; }
			set { _TopIndex = value; Invalidate(); }
		}
		[Category("Terminal")]
		[Description("Sets the number of columns displayed in the terminal window.")]
		[Browsable(true)]
		[DefaultValue(cDefMaxCols)]
		public int Columns
		{
			get { return _Columns; }
			set 
			{ 
				if (value != _Columns)
				{
					_Columns = value; 
					//	resize the control if neccessary to show the right number of columns
					if (_Columns != Width/_CharSize.Width)
						Width = _Columns*_CharSize.Width;
					//	adjust LargeChange and Visible state
					_HScroll.Visible = MaxCols > _Columns;
					_HScroll.LargeChange = _Columns;
					Invalidate();
				}
			}
		}
		[Category("Terminal")]
		[Description("Sets the number of rows displayed in the terminal.")]
		[Browsable(true)]
		[DefaultValue(cDefMaxRows)]
		public int Rows
		{
			get { return _Rows; }
			set { 
				if (value != _Rows)
				{
					_Rows = value; 
					//	resize the control if neccessary to reflect the right number of rows
					if (_Rows != Height/_CharSize.Height)
						Height = _Rows*_CharSize.Height;
					//	set largechange
					_VScroll.LargeChange = _Rows;
					Invalidate();
				}
			}
		}
		[Category("Terminal")]
		[Description("Controls the display of the horizontal scroll bar.")]
		[Browsable(true)]
		[DefaultValue(ScrollBarVisibility.Enabled)]
		public ScrollBarVisibility HorzScrollBarVisibility
		{
			get { return _HorzScrollBarVisibility; }
			set 
			{
				if (_HorzScrollBarVisibility != value)
				{
					_HorzScrollBarVisibility = value;
					//	force a redraw to make sure we work properly if the 
					//	cursor is on the screen
					HideCursor();
					UpdateScrollBars();
					Invalidate();
					if (Focused || (!Focused && !this.HideCusorOnFocusLost))
						ShowCursor();
				}
			}
		}
		[Category("Terminal")]
		[Description("Controls the display of the vertical scroll bar.")]
		[Browsable(true)]
		[DefaultValue(ScrollBarVisibility.Enabled)]
		public ScrollBarVisibility VertScrollBarVisibility
		{
			get { return _VertScrollBarVisibility; }
			set 
			{
				if (value != _VertScrollBarVisibility)
				{
					_VertScrollBarVisibility = value;
					//	force a redraw to make sure we work properyl if the 
					//	cursor is on the screen
					HideCursor();
					UpdateScrollBars();
					Invalidate();
					if (Focused || (!Focused && !this.HideCusorOnFocusLost))
						ShowCursor();
				}
			}
		}
		[Category("Terminal")]
		[Description("Controls if the cursor is hidden when the terminal has lost focus.")]
		[Browsable(true)]
		[DefaultValue(true)]
		public bool HideCusorOnFocusLost 
		{ 
			get { return _HideCursorOnFocusLost; }
			set 
			{ 
				_HideCursorOnFocusLost = value;
				//	show or hide cursor if we are not focused
				if (!Focused)
					if (value)
						HideCursor();
					else
						ShowCursor();
			}
		}
		/// <summary>
		/// Gets the total number of lines in the output buffer.
		/// </summary>
		[Browsable(false)] public int NumLines { get { return buffer.Count; } }
		/// <summary>
		/// Sets or Gets the character at the zero based line number <b>i</b>
		/// </summary>
		[Browsable(false)] 
		public string this[int i]
		{
			get 
			{ 
				//	test for dumb indices, throw an exception to reflect this
				if (((i < 0) || (i >= buffer.Count)))
					throw new IndexOutOfRangeException();

				//	extract the StringBuilder corresponding to the requested line, convert
				//	it to a String, and return it.
				string s = (buffer[i] as StringBuilder).ToString();
				return s;
			}
			set 
			{ 
				//	test for dumb indices, throw an exception to reflect this
				if (((i < 0) || (i >= buffer.Count)))
					throw new IndexOutOfRangeException();

				//	create a new StringBuilder from the string value
				StringBuilder sb = new StringBuilder(value);
				buffer[i] = sb;
				//	Make sure to incvalidate
				Invalidate ();
			}
		}
		/// <summary>
		/// Gets or sets the character at a particular line and position in the buffer.
		/// </summary>
		[Browsable(false)] 
		public char this[int x, int y]
		{
			//	This indexer provides you with character interface that is commonly found
			//	in the windows console.
			get 
			{ 
				//	test for dumb indices, throw an exception to reflect this
				if (((x < 0) || (x >= buffer.Count)))
					throw new IndexOutOfRangeException();

				//	extract the StringBuilder corresponding to the requested line,
				StringBuilder s = (StringBuilder) buffer[x];

				//	see if the index (y) exceeds the number of columns.
				if (y < 0 || y >= Columns)
					throw new IndexOutOfRangeException();

				if (y < s.Length)
					return s[y];
				return ' ';
			}
			set 
			{ 
				//	test for dumb indices, throw an exception to reflect this
				if (((x < 0) || (x >= buffer.Count)))
					throw new IndexOutOfRangeException();

				//	extract the StringBuilder corresponding to the requested line,
				StringBuilder s = (StringBuilder) buffer[x];

				//	see if the index (y) exceeds the number of columns.
				if (y < 0 || y >= Columns)
					throw new IndexOutOfRangeException();

				//	sb.Append removes null chars and changes them to ' ', so
				//	we cannot cheat and just substitute the character when y==l.Length
				if (y >= s.Length)
					s.Append(' ', y - s.Length + 1);
				s[y] = value;

				//	invalidate the control to ensure the new char is displayed
				Invalidate();
			}
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// The System.Threading.Timer fires on a thread-pool thread, so the work is passed to the
		/// UI thread. It only clears the flag and invalidates one line rectangle.
		/// </summary>
		private void IdleTimer_Trigger(object state)
		{
			if (InvokeRequired)
			{
				if (IsHandleCreated && !IsDisposed)
					BeginInvoke(new TimerCallback(IdleTimer_Trigger), new object[] { state });
				return;
			}
			//	reset timer state var
			_IdleTimerOn = false;
			//	update line on the screen
			RefreshCurrentLine();
		}
		/// <summary>
		/// Fires every _BlinkRate ms on a thread-pool thread. It toggles the caret phase only while
		/// Active; otherwise it forces the caret off so OnPaint won't draw it.
		/// </summary>
		private void BlinkTimer_Trigger(object state)
		{
			if (InvokeRequired)
			{
				if (IsHandleCreated && !IsDisposed)
					BeginInvoke(new TimerCallback(BlinkTimer_Trigger), new object[] { state });
				return;
			}
			if (Active)
			{
				_BlinkOn = !_BlinkOn;
				//	redraw the current line
				RefreshCurrentLine();
			}
			else
				_BlinkOn = false;
		}
		/// <summary>
		/// The period argument is ignored while the due time is Infinite. Clearing _BlinkOn stops
		/// the next paint from drawing a stale caret.
		/// </summary>
		private void StopBlinkTimer()
		{
			//	stop the blink timer
			_BlinkTimer.Change (Timeout.Infinite, _BlinkRate);
			_BlinkOn = false;
		}
		/// <summary>
		/// A due time of 0 fires at once, so the caret shows straight away after a move. When
		/// blinking is disabled the timer is parked with Infinite.
		/// </summary>
		private void StartBlinkTimer()
		{
			//	if enabled, trigger the timer immediately to get in
			//	phase with key input
			_BlinkTimer.Change ( _BlinkEnabled ? 0 : Timeout.Infinite, _BlinkRate ); 
		}
		/// <summary>
		/// Runs after a line is added or on resize. The scrollbar Maximum only grows here; it never
		/// shrinks after TrimRows, so it can drift above buffer.Count.
		/// </summary>
		private void CheckScroll()
		{
			//	see if we have exceeded the current maximum
			if (_Row > (_TopIndex+_Rows))
				_TopIndex++;
			//	set new scrollbar maximum if we have to
			if (buffer.Count > _VScroll.Maximum)
				_VScroll.Maximum = buffer.Count;

			//	update scroll position if autoscroll is true
			if (AutoScroll && buffer.Count > Rows)
				SetVScrollValue (buffer.Count - _Rows);

			UpdateScrollBars();
		}
		/// <summary>
		/// Both scroll bars share this handler. A vertical value that would leave fewer than _Rows
		/// lines below the top is clamped so the last page is always full.
		/// </summary>
		private void ScrollValueChanged(object sender, EventArgs e)
		{
			//	one of the scroll bars moved
			if (sender is VScrollBar)
			{
				//	verify we are not setting an invalid scroll
				//	value
				if (((VScrollBar)sender).Value > (_VScroll.Maximum - _Rows))
				{
					//	tweak the value upwards so we display a full screenful
					//	of data, but never above the first line
					_TopIndex = Math.Max(_VScroll.Minimum, _VScroll.Maximum - _Rows);
				}
				else
				{
					//	update top index accordingly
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

		/// <summary>
		/// Control characters below space, plus DEL, never reach the buffer. Tab, VT and FF are
		/// dropped, and any other control code falls through the switch and is dropped too.
		/// </summary>
		private void ProcessChar(char c)
		{
			const char cBackspace = '\b';
			const char cTab = '\t';
			const char cCR = '\r';
			const char cLF = '\n';
			const char cFF = '\f';
			const char cBEL = (char) 0x7;
			const char cDEL = (char) 0x7F;

			//	Process control characters
			if ((c < ' ') || (c == cDEL))
			{
				switch (c)
				{
					//	these three are ignored
					case cTab:
					case '\v':
					case cFF:
						break;
					case cBEL:
						ProcessBEL();
						return;
					//	backspace
					case cBackspace:
					case cDEL:
						ProcessBS();
						return;
					case cLF:
						ProcessLF();
						return;
					case cCR:
						ProcessCR();
						return;
				}
			}
			else
			{
				//	pull out the line to modify
				StringBuilder theLine = buffer[_Row] as StringBuilder;
				// This overwrites in place when the cursor is inside the line and appends
				// otherwise. Lines only grow, so typing over existing text never shortens them.
				if (_Column < theLine.Length)
					theLine[_Column++] = c;
				else
				{
					theLine.Append (c);
					//	be sure to position us at the next column available
					_Column = theLine.Length;
				}
				//	move to next column and see if we want to force a scroll
				if (_Column >= _MaxCols)
				{
					ProcessLF();
					ProcessCR();
				}
				else
					OnCursorMoved();
			}
		}	
		/// <summary>
		/// At column 0 this steps back to the previous line's last character (Length-1). On an
		/// empty line it stays at column 0.
		/// </summary>
		private void ProcessBS()
		{
			// on a BS move up one column on the same line
			if (_Column > 0)
				_Column--;
			else if (_Row > 0)
			{
				InvalidateLine (_Row);
				_Row--;
				//	move to last column on the new line
				_Column = Math.Max(0, (buffer[_Row] as StringBuilder).Length-1);
			}
			OnCursorMoved();
		}
		private void ProcessBEL()
		{
		}
		/// <summary>
		/// This only appends a line when moving past the end. Moving onto an existing line leaves
		/// the column unchanged, so the caller must follow with CR to return to column 0.
		/// </summary>
		private void ProcessLF()
		{
			if (++_Row >= buffer.Count)
			{
				//	we are moving to a new line, add a new entry for them
				buffer.Add (new StringBuilder(String.Empty));
				_Row = buffer.Count-1;
				//	remove extra rows as required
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
		/// <summary>
		/// The rectangle is in screen coordinates relative to _TopIndex. A row above the view gives
		/// a negative Y, which Invalidate ignores.
		/// </summary>
		private void RefreshCurrentLine()
		{
			//	We don't want to invalidate the entire screen for a single character
			// stop the idle timer
			_IdleTimer.Change (Timeout.Infinite, Timeout.Infinite);
			//	create the invalidation rect
			Rectangle r = new Rectangle (0, (_Row-_TopIndex)*_CharSize.Height, Width, _CharSize.Height);
			//	Force a refresh of the current line
			Invalidate (r, false /* don't raise a bkgnd message */);
		}
		/// <summary>
		/// This uses the absolute line times height with no _TopIndex offset, so after scrolling it
		/// can invalidate a different screen band than the one the line is drawn in.
		/// </summary>
		private void InvalidateLine(int line)
		{
			//	don't bother with out of range lines
			if (line < 0 || line >= buffer.Count)
				return;
			Rectangle r = new Rectangle (0, line * _CharSize.Height, Width, _CharSize.Height);
			Invalidate (r, false /* don't raise a bkgnd message */);
		}
		/// <summary>
		/// This drops the oldest lines until the count is at most _MaxRows and shifts _Row down to
		/// match. If the cursor line itself was removed, the cursor moves to line 0 and its column
		/// is clamped.
		/// </summary>
		private void TrimRows()
		{
			//	suspend updates while we mess around adding characters
			BeginUpdate();
			//	remove rows in excess of our maximum
			while (_MaxRows < buffer.Count)
			{
				//	remove first item in the row - all the items move
				buffer.RemoveAt(0);
				//	decrement row counter since we removed a line
				_Row--;
			}
			if (_Row < 0)
			{
				_Row = 0;
				//	make sure the column position is still valid
				string s = (buffer[0] as StringBuilder).ToString();
				_Column = (_Column > s.Length) ? s.Length : _Column;

				OnCursorMoved();
			}
			//	return to updateable state
			EndUpdate();
		}
		/// <summary>
		/// This uses one-pixel lines on the inset rectangle. Light is drawn on the right and bottom
		/// and dark on the top and left, giving a sunken look.
		/// </summary>
		void DrawBevel (System.Drawing.Graphics g, Color light, Color dark)
		{
			Rectangle r = new Rectangle(0, 0, Width-1, Height-1);
			if (r.Width > 2 && r.Height > 2)
			{
				//	draw lines for each bevel
				using (Pen penLight = new Pen(light))
					using (Pen penDark = new Pen(dark))
					{
						g.DrawLine (penLight, r.Right, r.Top, r.Right, r.Bottom);
						g.DrawLine (penLight, r.Right, r.Bottom, r.Left, r.Bottom);
						g.DrawLine (penDark, r.Right, r.Top, r.Left, r.Top);
						g.DrawLine (penDark, r.Left, r.Top, r.Left, r.Bottom);
					}
			}
		}
		protected void DrawBorder(Graphics g)
		{
			switch (_BorderStyle)
			{
				case BorderStyle.Fixed3D:
					DrawBevel (g, SystemColors.ControlLight, SystemColors.ControlDark);
					break;
				case BorderStyle.FixedSingle:
					DrawBevel (g, SystemColors.ControlDark, SystemColors.ControlDark);
					break;
			}
		}
		/// <summary>
		/// A caret on an existing character draws that glyph inverted. Past the end of the line it
		/// draws a solid block in the foreground colour. The +2 x-offset matches the text origin in
		/// OnPaint.
		/// </summary>
		protected void DrawCaret(Graphics g)
		{
			//	draw this chracter, with the color info inverted, if we are not off the
			//	edge of the existing line, otherwise draw a solid block
			char c;
			if (((StringBuilder) buffer[_Row]).Length > _Column)
			{
				c = ((StringBuilder)buffer[_Row])[_Column];
				g.DrawImage(_CharMap.Invert(c), _Column*_CharSize.Width+2, (_Row-_TopIndex)*_CharSize.Height);
			}
			else
			{
				Rectangle r = new Rectangle(_Column*_CharSize.Width+2, (_Row-_TopIndex)*_CharSize.Height, _CharSize.Width, _CharSize.Height);
				//	set the rect to the block cursor size.
				g.FillRectangle(_ForeBrush, r);
			}
			return;
		}
		/// <summary>
		/// This clamps to [Minimum, Maximum-_Rows] so the view never starts below the last full
		/// page. For example, Maximum 100 with 24 rows caps the value at 76.
		/// </summary>
		protected void SetVScrollValue(int val)
		{
			if (val > (_VScroll.Maximum - _Rows))
			{
				val = _VScroll.Maximum - _Rows;
			}
			if (val < _VScroll.Minimum)
				val = _VScroll.Minimum;
			_VScroll.Value = val;
		}
		protected void SetHScrollValue(int val)
		{
			//	I'm not sure why val would ever be greater than HScroll.Maximum
			//	but we'll keep this in here for safety.
			if (val < _HScroll.Minimum)
				val = _HScroll.Minimum;
			if (val > _HScroll.Maximum)
				val = _HScroll.Maximum;
			_HScroll.Value = val;
		}
		/// <summary>
		/// This applies the visibility mode, then resizes the bars to meet at the corner. It also
		/// recomputes _Rows and _Columns from the client area left over, so any earlier Rows or
		/// Columns assignment is overridden here.
		/// </summary>
		void UpdateScrollBars()
		{
			//	Handle different scroll bar visibility modes
			switch (_VertScrollBarVisibility)
			{
				case ScrollBarVisibility.Enabled:
					_VScroll.Enabled = true;
					_VScroll.Visible = true;
					break;
				case ScrollBarVisibility.EnabledOnDemand:
					_VScroll.Enabled = (_MaxRows > _Rows);
					_VScroll.Visible = true;
					break;
				case ScrollBarVisibility.Hidden:
					_VScroll.Visible = false;
					_VScroll.Enabled = false;
					break;
				case ScrollBarVisibility.VisibleOnDemand:
					_VScroll.Visible = (_MaxRows > _Rows);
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
			
			//	adjust scroll bars sizes accordingly
			if (_HScroll.Visible && !_VScroll.Visible)
			{
				//	extend hscroll all the way across
				_HScroll.Width = Width;
			} 
			else if (!_HScroll.Visible && _VScroll.Visible)
			{
				//	extend vscroll all the way to bottom
				_VScroll.Height = Height;
			}
			else if (_HScroll.Visible && _VScroll.Visible)
			{
				_VScroll.Height = Height - _VScroll.Width;
				_HScroll.Width = Width - _VScroll.Width;
			}

			//	update the current terminal rows/columns
			_Rows = (Height - (_HScroll.Visible ? _HScroll.Height : 0))/_CharSize.Height ;
			_Columns = (Width - (_VScroll.Visible ? _VScroll.Width : 0))/_CharSize.Width;
		}
		#endregion

		#region Protected Methods
		/// <summary>
		/// Handlers may mark a character Handled, which drops it, or supply ReplacementChars to
		/// expand it. With no subscriber, the raw character is processed.
		/// </summary>
		protected virtual void OnEmulationHook(char inChar)
		{
			EmulationHookEventArgs ex = new EmulationHookEventArgs(inChar);
			if (null != EmulationHook)
			{
				EmulationHook(this, ex);
				//	If the character was handled, we get back so that we don't process
				//	it twice
				if (ex.Handled)
					return;
			}
			//	we should print the char, not ignore it, and not handle the replacement
			if (ex.ReplacementChars == null)
				ProcessChar (inChar);
			else
				//	apply any replacement chars we found
				for (int i = 0; i < ex.ReplacementChars.Length; i++)
					ProcessChar (ex.ReplacementChars[i]);					
		}
		protected virtual void OnCursorMoved()
		{
			CursorMovedEventArgs ex = new CursorMovedEventArgs(_Row, _Column);
			if (null != CursorMoved)
				CursorMoved(this, ex);
		}
		protected override void OnMouseDown(MouseEventArgs e)
		{
			//	click our way into taking the focus 
			base.OnMouseDown (e);
			Focus();
		}
		/// <summary>
		/// Drawing goes to a cached off-screen bitmap and is copied in one call to avoid flicker.
		/// While _InUpdate &gt; 0, painting is skipped entirely.
		/// </summary>
		protected override void OnPaint(PaintEventArgs pe)
		{
			//	leave if we are not ready to paint
			if (_InUpdate > 0)
				return;

			base.OnPaint (pe);

			//	set up our offscreen buffer & draw the text to it
			//	we must only re-create the bitmap when our dimensions have changed
			if (controlBitmap == null)
			{
				controlBitmap = new Bitmap (Width, Height);
				controlGraphics = System.Drawing.Graphics.FromImage (controlBitmap);
			}

			Rectangle r = new Rectangle(0, 0, Width, Height);

			//	draw background
			controlGraphics.FillRectangle (_BackBrush, r);

			//	draw intersection box between the two scroll bars
			if (_VScroll.Visible && _HScroll.Visible)
			{
				//	we want to draw into the area contained between the bottom and right hand scroll bars
				r = new Rectangle(_VScroll.Left, _VScroll.Bottom, _VScroll.Width, _HScroll.Height);
				controlGraphics.FillRectangle (_ControlBrush, r);
			}

			//	draw each line starting at the first line displayed
			int endLine = _TopIndex + _Rows;
			if (endLine > buffer.Count)
				endLine = buffer.Count;

			for (int i = _TopIndex; i < endLine; i++)
			{
				//	index in array is _topindex + I
				//	index on screen is ( i * size.y )
				int y = (i-_TopIndex) * _CharSize.Height;
				
				//	iterate all characters in this line from LeftIndex through the end
				StringBuilder s = (StringBuilder) buffer[i];
				int l = s.Length;
				char c;
				int x = 2;
				for (int j = _LeftIndex; j < l; j++)
				{
					c = s[j];
					controlGraphics.DrawImage (_CharMap[c], x, y);
					x += _CharSize.Width;
				}
			}

			//	draw caret.
			if (_BlinkOn)
				DrawCaret (controlGraphics);

			//	draw a border if revelvent
			DrawBorder (controlGraphics);
			//	blast our buffer onto the screen
			pe.Graphics.DrawImage (controlBitmap, 0, 0);
		}

		/// <summary>
		/// This is left empty on purpose, since OnPaint fills the whole background. Letting the
		/// base erase it would cause flicker.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			//	avoid eraseback
			//	all drawing is done in onpaint
		}
		/// <summary>
		/// The key is sent to the port first. Unless HalfDuplex is set, it is also shown locally
		/// without going through the EmulationHook.
		/// </summary>
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			//	send the KeyChar to the port
			if (Active && Port != null && Port.Open)
			{
				try
				{
					Port.Put(e.KeyChar);
					//	unless we're in half duplex mode, process the character locally
					if (!HalfDuplex)
						ProcessChar (e.KeyChar);
				}
				catch{}		//	state is bad, port likely closed form another thread
							//	swallow the error so we don't keep getting events for every key.
			}
		}
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// 0x0100 and 0x104 are the key-down and system-key-down messages. Other messages go to
			// the base handler.
			if ((msg.Msg == 0x0100 /*WM_KEYDOWN */) || (msg.Msg == 0x104 /*WM_SYSKEYDOWN */))
			{
				//	walk the cursor around (but not too much)
				try
				{
					InvalidateLine (Row);
					// BeginUpdate suppresses painting during multi-step cursor moves. The finally
					// block balances it on every return path.
					BeginUpdate();
					switch (keyData)
					{
						case Keys.Down:		//	move down one line
							if (Row < buffer.Count)
							{
								Row++;
								//	re-align to current line view
								if (!RowInView(Row))
									SetVScrollValue (_VScroll.Value + 1);
							}
							// Returning true marks navigation keys as consumed, so they are not
							// passed on as input.
							return true;
											

						case Keys.Up:		//	move up one line
							if (Row > 0)
							{
								Row--;
								//	re-align to current line view
								if (!RowInView(Row))
									SetVScrollValue (_VScroll.Value - 1);
							}
							return true;
						case Keys.Left:		//	move left one char
							if (Column > 0)
								Column--;
							else
							{
								//	move back to the previous line.
								if (Row > 0)
								{
									Row--;
									if (!RowInView(Row))
										_TopIndex--;
									//	if this line is exhausted, bounce back one
									Column = Math.Max(0, (buffer[Row] as StringBuilder).Length-1);
								}
							}
							return true;
						case Keys.Right:	//	move right on char
							if (Column < (buffer[Row] as StringBuilder).Length-1)
								Column++;
							else
							{
								//	move to new line
								Row++;
								if (!RowInView(Row))
									_TopIndex++;
								Column = 0;
							}
							return true;
						case Keys.PageDown:
							//	scroll a full page forwards
							if (Row < buffer.Count)
								Row += _Rows;
							if (!RowInView(Row))
								SetVScrollValue(_VScroll.Value + _Rows);
							return true;
						case Keys.PageUp:
							if (Row < buffer.Count)
							{
								Row -= _Rows;
								if (!RowInView(Row))
									SetVScrollValue (_VScroll.Value - _Rows);
							}
							return true;
					}
				}
				finally
				{
					EndUpdate();
				}
			}
			return base.ProcessCmdKey (ref msg, keyData);
		}
		protected override void OnGotFocus(EventArgs e)
		{
			this.ShowCursor();
			base.OnGotFocus(e);
		}
		protected override void OnLostFocus(EventArgs e)
		{
			if (_HideCursorOnFocusLost)
				this.HideCursor();
			base.OnLostFocus(e);
		}
		/// <summary>
		/// This disposes the cached bitmap so OnPaint rebuilds it at the new size. The early return
		/// covers resizes before the scroll bars exist, such as Font or Rows changes made during
		/// construction.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			//	reset bitmaps for when we redraw the control
			if (controlBitmap != null)
				controlBitmap.Dispose();
			controlBitmap = null;
			if (null != controlGraphics)
				controlGraphics.Dispose();

			if (_HScroll == null || _VScroll == null)
				return;

			//	adjust calculated fields
			_Rows = (Height - (_HScroll.Visible ? _HScroll.Height : 0))/_CharSize.Height ;
			_Columns = (Width - (_VScroll.Visible ? _VScroll.Width : 0))/_CharSize.Width;
	
			//	reposition each scroll bar
			_VScroll.Left = Width - _VScroll.Width;
			_VScroll.Height = Height - _HScroll.Height;

			_HScroll.Width = Width - _VScroll.Width;
			_HScroll.Top = Height - _HScroll.Height;

			CheckScroll();

			base.OnResize(e);
		}
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);

			//	calculate delta based upon mousewheel delta, and include
			//	any check that we might need.
			int d = _VScroll.Value + (-e.Delta*SystemInformation.MouseWheelScrollLines)/120;
			if (d > _VScroll.Maximum - _Rows)
				d = _VScroll.Maximum - Rows;
			SetVScrollValue (d);
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// One empty line is always left, because ProcessChar and DrawCaret index buffer[_Row] and
		/// need a line to exist.
		/// </summary>
		public void Clear()
		{
			buffer.Clear();
			buffer.Add (new StringBuilder());
			//	Reset the row state
			_Row = 0;
			_Column = 0;
			_VScroll.Value = 0;
			_VScroll.Maximum = buffer.Count;
			OnCursorMoved();
			Invalidate();
		}
		public string GetLine(int index)
		{
			if (index > -1 && index < buffer.Count)
			{
				StringBuilder sb = (StringBuilder) buffer[index];
				return sb.ToString();
			}
			return String.Empty;
		}
		public void Write(char c)
		{
			Write (c.ToString());
		}
		/// <summary>
		/// This is fed through the same path as port data, so it is ignored while Active is false
		/// and passes through EmulationHook.
		/// </summary>
		public void Write (string s)
		{
			byte[] b = Misc.StringToBytes (s);
			DataAvailEventArgs e = new DataAvailEventArgs (b, b.Length);
			DataAvailHandler (this, e);
		}
		public void Write (byte[] bytes)
		{
			DataAvailEventArgs e = new DataAvailEventArgs (bytes, bytes.Length);
			DataAvailHandler (this, e);
		}
		public void Write (byte b)
		{
			byte[] bytes = { b }; 
			DataAvailEventArgs e = new DataAvailEventArgs (bytes, bytes.Length);
			DataAvailHandler (this, e);
		}
		/// <summary>
		/// Data is read in 1024-byte blocks. Each block is passed whole at its full length, so a
		/// short final read also carries the leftover zero bytes after the data.
		/// </summary>
		public void Write (Stream stream)
		{
			int i;
			do
			{
				byte[] bytes = new byte[1024];
				i = stream.Read (bytes, 0, 1024);
				if (i == 0) 
					return;
				if (i < 1024)
					Array.Copy (bytes, 0, bytes, 0, i);
				DataAvailEventArgs e = new DataAvailEventArgs (bytes, bytes.Length);
				DataAvailHandler (this, e);
			}
			while (i > 0);
		}
		/// <summary>
		/// If the range runs past the end, count is trimmed to the bytes available. A count of zero
		/// or less writes nothing.
		/// </summary>
		public void Write (byte[] bytes, int index, int count)
		{
			//	if they didn't mean really, lets interpret for them what they
			//	really mean
			if (bytes.Length < index+count)
				count = bytes.Length - index;
			
			//	make sure we are not being dumb.
			if (count > 0)
			{
				byte[] theBytes = new byte[count];
				Array.Copy(bytes, index, theBytes, 0, count);
				DataAvailEventArgs e = new DataAvailEventArgs (theBytes, bytes.Length);
				DataAvailHandler (this, e);
			}
		}
		public void Write (byte[] bytes, int index)
		{
			if (index < bytes.Length)
			{
				byte[] theBytes = new byte[bytes.Length-index];
				Array.Copy (bytes, index, theBytes, 0, theBytes.Length);
				DataAvailEventArgs e = new DataAvailEventArgs(theBytes, bytes.Length);
				DataAvailHandler(this, e);
			}
		}
		/// <summary>
		/// Each argument is dispatched by runtime type. char[] elements are truncated to single
		/// bytes, and any other type throws ArgumentException.
		/// </summary>
		public void Write (params object[] o)
		{
			for (int i = 0; i < o.Length; i++)
			{
				if (o[i] is byte)
					Write ((byte) o[i]);
				else if (o[i] is byte[])
					Write ((byte[]) o[i]);
				else if (o[i] is char)
					Write ((char) o[i]);
				else if (o[i] is char[])
					for (int j = 0; j < ((char[]) o[i]).Length; j++)
						Write ((byte) ((char[]) o[i])[j]);
				else if (o[i] is string)
					Write ((string) o[i]);
				else if (o[i] is Stream)
					Write ((Stream) o[i]);
				else if (o[i] is CharConstant)
					Write ((byte) (CharConstant) o[i]);
				else
					throw new System.ArgumentException ("Invalid type for Write");
			}
		}
		public void WriteLine(string s)
		{
			Write (String.Format ("{0}\r\n", s));
		}
		/// <summary>
		/// Determines if the passed in row (line) is currently visible.
		/// </summary>
		/// <param name="row">The line index to determine visiblility for.</param>
		/// <returns></returns>
		public bool RowInView (int row)
		{
			// The upper bound is inclusive, so a row one past the last visible line still counts
			// as in view.
			return ((row >= _TopIndex) && (row <= (_TopIndex+_Rows)));
		}
		/// <summary>
		/// Stops the terminal from updating until <see cref="EndUpdate"/> is called.
		/// </summary>
		public void BeginUpdate()
		{
			// Calls nest as a counter, so every BeginUpdate needs a matching EndUpdate before
			// painting resumes.
			_InUpdate++;
		}
		/// <summary>
		/// Allows the terminal to update again after <see cref="BeginUpdate"/> is called.
		/// </summary>
		public void EndUpdate()
		{
			// The counter is clamped at zero so extra EndUpdate calls can't block future
			// BeginUpdate pairs. Each call invalidates the control even while still nested.
			_InUpdate--;
			if (_InUpdate < 0)
				_InUpdate = 0;
			Invalidate();
		}
		/// <summary>
		/// Stops the cursor from being displayed in the terminal window.
		/// </summary>
		public void HideCursor()
		{
			//	if we are blinking stop timer firing
			_BlinkEnabled = false;
			_BlinkTimer.Change (Timeout.Infinite, _BlinkRate);
			_BlinkOn=false;
			RefreshCurrentLine ();
		}
		/// <summary>
		/// Makes the cursor in the terminal display.
		/// </summary>
		public void ShowCursor()
		{
			//	If BlinkTimer is enabled, we should start blinking the cursor
			_BlinkEnabled = true;
			//	start trigger immediatly
			_BlinkTimer.Change (0, _BlinkRate);
		}
		/// <summary>
		/// Gets the terminal buffer at the specified index as a reference to a StringBuilder.
		/// If you need a mutable string, this is the method you will wan to use.
		/// </summary>
		/// <param name="i">The index of the line to retrieve</param>
		/// <returns>The data</returns>
		public StringBuilder GetLineAsStringBuilder (int i)
		{
			// This returns the live line, so any change to it shows up on the next paint without a
			// call to SetLineAsStringBuilder.
			if (((i < 0) || (i >= buffer.Count)))
				throw new IndexOutOfRangeException();

			StringBuilder s = (StringBuilder) buffer[i];
			return s;
		}
		/// <summary>
		/// Sets the buffer of the terminal at the specified index to be the supplied StringBuilder.  If
		/// you have a handle to the data generated by calling <see cref="GetLineAsStringBuilder"/>,
		/// this is the approved way to propagate your changes back to the buffer.  Using this is behavior
		/// is faster and safer than manipulating the individual lines.
		/// </summary>
		/// <param name="i">The index of the line to set.</param>
		/// <param name="sb">The new value of the line</param>
		public void SetLineAsStringBuilder(int i, StringBuilder sb)
		{
			if (((i < 0) || (i >= buffer.Count)))
				throw new IndexOutOfRangeException();

			// The buffer keeps the caller's instance, so later edits by the caller change the
			// terminal's contents.
			buffer[i] = sb;			//	Blam! assume ownership
			Invalidate();			//	force refresh
		}
		#endregion
	}
}
