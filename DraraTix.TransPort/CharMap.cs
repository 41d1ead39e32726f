/*
 * Draws characters 0 to 255 as bitmaps in one font and colour pair, rendering each bitmap on first
 * use and caching it. Changing the font or either colour disposes the cache so that glyphs are
 * redrawn. The Graphics given to the constructor is used only to measure text.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace DraraTix.TransPort
{
	public class CharMap
	{
		private Graphics		_Graphics;
		private Font			_Font;
		private Color			_ForeColor	= Color.White;
		private Color			_BackColor	= Color.Black;

		/// <summary>
		/// When Font is assigned, the cell is measured from "W" plus one pixel each way. It stays
		/// 10 by 10 if the constructor receives a null font, because null equals the initial _Font
		/// and the setter skips measuring.
		/// </summary>
		private Size			_CharSize	= new Size (10, 10); // inits to smallest size.
		private Bitmap[]		_Chars;
		private SolidBrush		_ForeBrush	= new SolidBrush (Color.White);
		private SolidBrush		_BackBrush	= new SolidBrush (Color.Black);

		public CharMap (Graphics graphics, Font font, Color foreColor, Color backColor)
		{
			// The array must exist before the Font setter calls ClearChars.
			_Chars		= new Bitmap[256];
			_Graphics	= graphics;
			Font		= font;
			ForeColor	= foreColor;
			BackColor	= backColor;
		}

		public void ClearChars ()
		{
			for (int i = 0; i  < 256; i++)
			{
				if (_Chars[i] != null)
				{
					_Chars[i].Dispose();
					_Chars[i]	= null;
				}
			}
		}
	
		// Properties.
		
		public Font Font
		{
			get {return _Font;}
			set
			{
				if (value != _Font)
				{
					ClearChars();
					_Font			= value;
					SizeF s			= _Graphics.MeasureString ("W", Font);
					// ToSize truncates the measured size. For example, 9.6 by 15.2 becomes 9 by
					// 15, and 10 by 16 after the added pixel.
					_CharSize		= s.ToSize();
					// Add a border and buffer for letters like "Q".
					_CharSize.Height	+= 1;
					_CharSize.Width		+= 1;
				}
			}
		}

		public Color ForeColor
		{
			get {return _ForeColor;}
			set
			{
				if (value != _ForeColor)
				{
					ClearChars();
					_ForeColor		= value;
					_ForeBrush	= new SolidBrush (_ForeColor);
				}
			}
		}

		public Color BackColor
		{
			get {return _BackColor;}
			set
			{
				if (value != _BackColor)
				{
					ClearChars();
					_BackColor		= value;
					_BackBrush	= new SolidBrush (_BackColor);
				}
			}
		}

		public Bitmap this[int index]
		{
			get
			{
				if (index < 0 || index > 255)
					throw new IndexOutOfRangeException();

				EnsureBitmapExists (index);
				return _Chars[index];
			}

			set {throw new NotSupportedException();}
		}

		/// <summary>
		/// Each call returns a new, uncached bitmap with the colours swapped and the glyph not
		/// centred.
		/// </summary>
		public Bitmap Invert (int index)
		{
			Rectangle r			= new Rectangle (0, 0, _CharSize.Width, _CharSize.Height);
			Bitmap bmp			= new Bitmap (_CharSize.Width, _CharSize.Height);
			Graphics		b	= Graphics.FromImage (bmp);
			b.FillRectangle (_ForeBrush, r);
			
			string s			= new String ((char)index, 1);
			b.DrawString (s, _Font, _BackBrush, r);
			b.Dispose();

			return bmp;
		}

		public void Draw (int index, ref Graphics g, int x, int y)
		{
			if (index < 0 || index > 255)
				throw new IndexOutOfRangeException();

			EnsureBitmapExists (index);
			g.DrawImage (_Chars[index], x, y);
		
		}
		
		private void EnsureBitmapExists (int index)
		{
			if (_Chars[index] == null)
			{
				Rectangle  r		= new Rectangle (0, 0, _CharSize.Width, _CharSize.Height);
				Bitmap bmp			= new Bitmap (_CharSize.Width, _CharSize.Height);
				Graphics		b	= Graphics.FromImage (bmp);
				// The background is transparent so that only glyph pixels cover the target when
				// drawn.
				Brush			bg	= new SolidBrush (Color.Transparent);
								
				b.FillRectangle (bg, r);
				
				string s			= new String ((char)index, 1);
				int sw				= (int)(_Graphics.MeasureString (s, _Font).Width + 1);

				// Centres the glyph horizontally. For example, with a cell width of 10 and a glyph
				// measured at 3.4, sw becomes 4 and the offset is 3.
				r.Offset ((_CharSize.Width - sw)/2, 0);

				b.DrawString (s, _Font, _ForeBrush, r);

				_Chars[index]	= bmp;
				
				b.Dispose();
			}
		}
	}
}
