/*
 * Static helpers for writing Unix time as octal text, converting between strings and byte arrays
 * one char per byte, rounding up to a multiple of 16, and testing and changing bit flags.
 */
using System;
using System.Text;
using System.Globalization;

namespace DraraTix.TransPort
{

	public sealed class Misc
	{
		private Misc() {}

		private static DateTime DT70 = new DateTime(1970,1,1,0,0,0,0);

		/// <summary>
		/// Converts whole seconds since 1970 UTC to octal; a time at or before that point gives an
		/// empty string.
		/// </summary>
		public static string DateTimeToOctalString(DateTime dt)
		{
			TimeSpan dt2 = dt.ToUniversalTime() - DT70;
			long val = Convert.ToInt64(dt2.TotalSeconds);
			if (val <= 0)
				return string.Empty;
			else
				return LongToOctalString(val);
		}


		/// <summary>
		/// Builds the digits from the least significant upward: 64 gives "100", and zero or a
		/// negative value gives "".
		/// </summary>
		public static string LongToOctalString( long octalValue)
		{
			StringBuilder sb = new StringBuilder();
			long l;
			while(octalValue > 0)
			{
				l = octalValue % 8;
				octalValue = octalValue / 8;
				sb.Insert(0, l.ToString(CultureInfo.InvariantCulture) );
			}
			return sb.ToString();
		}


		public static long OctalStringToLong(string s)
		{
			long i = 0;
			for ( int j = s.Length - 1; j >= 0; j-- )
			{
				// The digits are not validated; each char's distance from '0' is multiplied by its
				// power of eight, so "17" gives 15.
				i += ( s[j] - '0') * (long)Math.Pow(8, s.Length - 1 - j );

			}
			return i;
		}


		public static byte[] StringToBytes(string s)
		{
			byte[] bytes = new byte[ s.Length ];
			// The cast keeps only the low 8 bits of each char, which is the reverse of
			// BytesToString for codes 0 to 255.
			for (int i = 0; i < s.Length; i++) bytes[i] = (byte)s[i];
			return bytes;
		}

		public static string BytesToString(byte[] bytes)
		{
			//use StringBuilder because it will be faster for larger strings
			int len = bytes.Length;
			if (len > 5)
			{
				StringBuilder sb = new StringBuilder(len);
				for(int i = 0; i < len; i++) sb.Append( (char)bytes[i] );
				return sb.ToString();
			}
			else
			{
				string s = "";
				for(int i = 0; i < len; i++) s += (char)bytes[i];
				return s;
			}
		}

		public static bool HasValue(string value)
		{
			return !(value == null  ||  value.Length == 0);
		}

		internal static int RoundToNext16(int val)
		{
			// 17 rounds up to 32, and 32 stays 32.
			if ( val % 16 == 0 ) return val; else return (val / 16 + 1) * 16;
		}


		public static bool FlagIsSet(int flags, int flag)
		{
			return (flags & flag) != 0;
		}

		public static int SetFlag(int flags, int flag)
		{
			return (flags | flag);
		}

		public static int ClearFlag(int flags, int flag)
		{
			return (flags & (~flag));
		}
	}
}
