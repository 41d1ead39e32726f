using System;
using System.Windows.Forms;
using DraraTix.TransPort.Design;
using i2i = DraraTix.TransPort.Conversions.IntToInt;

#pragma warning disable 1591
namespace DraraTix.TransPort.Structs
{
	// Original header file for structs derived from: DEVCLS.H, WINBASE.H
	/// <summary>
	/// Because TransPort defines it as such.
	/// </summary>
	[CLSCompliant(false)] 
	public struct Constants
	{
		// Derived from: WINBASE.H
		internal const uint FILE_FLAG_OVERLAPPED			= 0x40000000;

		/// <summary>
		/// These are access rights for the desired-access argument. GENERIC_READ | GENERIC_WRITE is
		/// 0xC0000000, which only fits in uint. GENERIC_WRITE has the same bits as
		/// FILE_FLAG_OVERLAPPED, but the two go into different CreateFile parameters and must not
		/// be mixed.
		/// </summary>
		internal const uint GENERIC_READ    		= 0x80000000;
		internal const uint GENERIC_WRITE    		= 0x40000000;
		/// <summary>
		/// OPEN_EXISTING is a creation disposition, a single choice, and not a bit flag. Pass it
		/// alone, never OR'd with the access or flag values.
		/// </summary>
		internal const uint OPEN_EXISTING			= 3;
		/// <summary>
		/// A failed open returns this value (-1, all bits set), not zero. Test a new handle against
		/// -1 rather than against zero.
		/// </summary>
		internal const int INVALID_HANDLE_VALUE		= -1;

		internal const int FORCE_DCB				= -11; // I know, it's weird!

		//Derived From: WINBASE.H
		/// <summary>
		/// Kills any outstanding overlapped transmissions.
		/// </summary>
		public const uint PURGE_TXABORT	= 0x0001; // Kill the pending/current writes to the comm port.

		/// <summary>
		/// Kills any outstanding overlapped receives.
		/// </summary>
		public const uint PURGE_RXABORT	= 0x0002; // Kill the pending/current reads to the comm port.

		/// <summary>
		/// Clears the transmit buffer (if there's any data left in there).
		/// </summary>
		public const uint PURGE_TXCLEAR	= 0x0004; // Kill the transmit queue if there.

		/// <summary>
		/// Clears the receive buffer (if there's any data left in there).
		/// </summary>
		public const uint PURGE_RXCLEAR	= 0x0008; // Kill the typeahead buffer if there.

		/// <summary>
		/// All of the above.
		/// </summary>
		public const uint PURGE_ALL		= PURGE_TXCLEAR | PURGE_RXCLEAR | PURGE_RXABORT | PURGE_TXABORT;
		
		// Derived from: WINBASE.H
		/// <summary>
		/// Fires an event when a character is received.
		/// </summary>
		public const uint EV_RXCHAR		= 0x0001;  // Any Character received

		/// <summary>
		/// Fires an event when the event character is received in the input stream.
		/// </summary>
		public const uint EV_RXFLAG		= 0x0002;  // Received certain character

		/// <summary>
		/// Fires an event when the output buffer is empty.
		/// </summary>
		public const uint EV_TXEMPTY		= 0x0004;  // Transmit Queue Empty

		/// <summary>
		/// Fires an event when the Clear To Send (CTS) signal changes state.
		/// </summary>
		public const uint EV_CTS			= 0x0008;  // CTS changed state

		/// <summary>
		/// Fires an event when the Data Set Ready (DSR) signal changes state.
		/// </summary>

		public const uint EV_DSR			= 0x0010;  // DSR changed state

		/// <summary>
		/// Fires an event when the Data Set Detect (DSD aka Data carrier Detect [DCD]) signal changes state.
		/// </summary>
		public const uint EV_RLSD			= 0x0020;  // RLSD changed state

		/// <summary>
		/// Fires an event when a break is detected on input.
		/// </summary>
		public const uint EV_BREAK			= 0x0040;  // BREAK received

		/// <summary>
		/// Fires an event when a line-status error occurs. Line-status errors are CE_FRAME, CE_OVERRUN, and CE_RXPARITY.
		/// </summary>
		public const uint EV_ERR			= 0x0080;  // Line status error occurred

		/// <summary>
		/// Fires an event when a ring indicator is detected.
		/// </summary>
		public const uint EV_RING			= 0x0100;  // Ring signal detected

		/// <summary>
		/// Not supported.
		/// </summary>
		public const uint EV_PERR			= 0x0200;  // Printer error occured

		/// <summary>
		/// Fires an event when the receive buffer is 80% full.
		/// </summary>
		public const uint EV_RX80FULL		= 0x0400;  // Receive buffer is 80 percent full

		/// <summary>
		/// Not supported.
		/// </summary>
		public const uint EV_EVENT1		= 0x0800;  // Provider-specific event 1

		/// <summary>
		/// Not supported.
		/// </summary>
		public const uint EV_EVENT2		= 0x1000;  // Provider-specific event 2

		/// <summary>
		/// This event mask represents the typical events when you are receiving and transmitting data.
		/// </summary>
		public const uint DefEventMask		= EV_RXCHAR|EV_TXEMPTY|EV_CTS|EV_DSR|EV_RLSD|EV_BREAK|EV_ERR|
			EV_RING;

		/// <summary>
		/// C# constants may refer to ones declared later, so this resolves to 0x0002 | 0x0040 =
		/// 0x0042. Because LMEM_MOVEABLE is included, the result is a handle that must be locked
		/// before use as a pointer.
		/// </summary>
		internal const int LHND				= LMEM_MOVEABLE | LMEM_ZEROINIT;

		/// <summary>
		/// Allocates fixed memory. The return value is a pointer to the memory object.
		/// </summary>
		internal const int LMEM_FIXED			= 0x0000;

		// Allocates movable memory. Memory blocks are never moved in physical memory,
		// but they can be moved within the default heap.
		//
		// The return value is a handle to the memory object. To translate the handle 
		// into a pointer, use the LocalLock function.
		//
		// This value cannot be combined with LMEM_FIXED.

		/// <summary>
		/// Allocates movable memory. Memory blocks are never moved in physical memory, but they can be moved within the default heap.
		/// </summary>
		/// <remarks>The return value is a handle to the memory object. To translate the handle  into a pointer, use the LocalLock function.
		/// <para>This value cannot be combined with LMEM_FIXED.</para></remarks>
		internal const int LMEM_MOVEABLE		= 0x0002;

		/// <summary>
		/// Initializes memory contents to zero.
		/// </summary>
		/// <remarks>If LMEM_FIXED is specified, the return value is a pointer. Otherwise, this value is returned and the memory return value is a handle.</remarks>
		internal const int LMEM_ZEROINIT		= 0x0040;

		//Derived from: WINBASE.H
		/// <summary>
		/// Modem has CTS signal set.
		/// </summary>
		public const uint MS_CTS_ON			= 0x00000010;

		/// <summary>
		/// Modem has DSR signal set.
		/// </summary>
		public const uint MS_DSR_ON			= 0x00000020;

		/// <summary>
		/// Not supported.
		/// </summary>
		public const uint MS_RING_ON		= 0x00000040;
		
		/// <summary>
		/// Modem has RLSD signal set.
		/// </summary>
		public const uint MS_RLSD_ON		= 0x00000080;
		
		//Derived from: WINBASE.H
		/// <summary>
		/// Unread character lost in receiver.
		/// </summary>
		public const uint CE_RXOVER	= 0x0001;

		/// <summary>
		/// Recieved data overrun.
		/// </summary>
		public const uint CE_OVERRUN	= 0x0002;

		/// <summary>
		/// Incorrect parity recieved.
		/// </summary>
		public const uint CE_RXPARITY	= 0x0004;

		/// <summary>
		/// Invalid stop bits recieved.
		/// </summary>
		public const uint CE_FRAME	= 0x0008;

		/// <summary>
		/// Break received.
		/// </summary>
		public const uint CE_BREAK	= 0x0010;

		/// <summary>
		/// Output buffer full, char not moved.
		/// </summary>
		public const uint CE_TXFULL	= 0x0100;
		
		//Derived from: WINBASE.H
		internal const uint SETXOFF		= 1;
		/// <summary>
		/// These escape function codes count up from 1 to 9 and are not bit flags. Pass exactly one
		/// per call, because OR-ing them yields another code (SETRTS | SETXON is 3, which is still
		/// SETRTS).
		/// </summary>
		internal const uint SETXON		= 2;
		internal const uint SETRTS		= 3;
		internal const uint CLRRTS		= 4;
		internal const uint SETDTR		= 5;
		internal const uint CLRDTR		= 6;
		internal const uint RESETDEV	= 7;
		internal const uint SETBREAK	= 8;
		internal const uint CLRBREAK	= 9;
		#pragma warning disable 1591
			/// <summary>
			/// This public enum nests in Constants, so callers write Constants.ErrorCodes. Its
			/// values are the Win32 error numbers that a failed native call reports.
			/// </summary>
			public enum ErrorCodes
			{
				//Derived From: WINERROR.H
				ERROR_SUCCESS				= 0,
				ERROR_INVALID_FUNCTION		= 1,
				ERROR_FILE_NOT_FOUND		= 2,
				ERROR_PATH_NOT_FOUND		= 3,
				ERROR_TOO_MANY_OPEN_FILES	= 4,
				ERROR_ACCESS_DENIED			= 5,
				ERROR_INVALID_HANDLE		= 6,
				ERROR_WRITE_FAULT			= 29,
				ERROR_READ_FAULT			= 30,
				ERROR_GEN_FAILURE			= 31,
				ERROR_DEV_NOT_EXIST			= 55,
				ERROR_INVALID_NAME			= 123,
				/// <summary>
				/// When returned from an overlapped read or write, this code means the operation
				/// started and will complete later. Callers must wait on it rather than treat it as
				/// a failure.
				/// </summary>
				ERROR_IO_PENDING			= 997,
				ERROR_TIMEOUT               = 1460,
				ERROR_INVALID_USER_BUFFER   = 1784,
			}
		#pragma warning restore 1591
	}

	#pragma warning disable 1591

	// Status flags of a serial port communications device
	internal enum ComStatFlags
	{
		CtsHold		= 1,
		DsrHold		= 2,
		RlsdHold	= 4,
		XOffHold	= 8,
		XOffSent	= 16,
		Eof			= 16,
		Txim		= 32,
	}
	
	/// <summary>
	/// Composition of a Serial Port Device Control Block.
	/// </summary>
	public struct DCB
	{
		// Derived from DCB Structure definition in WINBASE.H
		public int DCBlength;
		/// <summary>
		/// Fields follow the native DCB in order and size, and C# lays structs out sequentially by
		/// default. The total is 4+4+4 + 2+2+2 + 8×1 + 2 = 28 bytes. Do not reorder, retype or add
		/// fields. DCBlength must hold that size before the struct goes to a native call. Flags
		/// packs the bitfields described by DCBFlags.
		/// </summary>
		public int BaudRate;
		public int Flags;
		public Int16 wReserved;
		public Int16 XonLim;
		public Int16 XoffLim;
		public byte ByteSize;
		public byte Parity;
		public byte StopBits;
		public byte XonChar;
		public byte XoffChar;
		public byte ErrorChar;
		public byte EofChar;
		public byte EvtChar;
		public Int16 wReserved1;
	}

	/// <summary>
	/// Most members are single bits, but DTR control is a two-bit field (mask 0x30) and RTS control
	/// is a two-bit field (mask 0x3000). DTRBit1 equals DTR_CONTROL_ENABLE, and RTS_CONTROL_TOGGLE
	/// (0x3000) equals RTSBit1 | RTSBit2. Clear the whole field before OR-ing in a new mode: OR-ing
	/// HANDSHAKE onto a set ENABLE gives 0x3000 for RTS, which is TOGGLE.
	/// </summary>
	[Flags]
	internal enum DCBFlags
	{
		// 1 binary mode, no EOF check
		Binary = 0x00000001,
	
		// 1 enable parity checking
		Parity = 0x00000002,

		// 1 CTS output flow control
		OutxCTSFlow = 0x00000004,

		// 1 DSR output flow control
		OutxDSRFlow = 0x00000008,

		// DTR flow control type
		DTRBit1	= 0x00000010,
		DTRBit2	= 0x00000020,

		// 1 enable DSR sensitivity
		DsrSensitivity = 0x00000040,
	
		// 1 enable XOFF continuation
		TxContinueOnXoff = 0x00000080,

		// XON/XOFF out flow control
		OutX = 0x00000100,
		/// <summary>
		/// InOutX is 0x0200 | 0x0100 = 0x0300. Testing for it needs (Flags &amp; InOutX) == InOutX,
		/// because a nonzero result alone only shows that one direction is on.
		/// </summary>
		InX = 0x00000200,
		InOutX = InX | OutX,

		// 1 enable error replacement
		ErrorChar = 0x00000400,

		// 1 enable null stripping
		Null = 0x00000800,

		// RTS flow control type
		RTSBit1	= 0x00001000,
		RTSBit2	= 0x00002000,

		// 1 abort all I/O on error
		AbortOnError = 0x00004000,

		// 01 DTR flow control type
		DTR_CONTROL_ENABLE = 0x00000010,

		// 10 DTR flow control type
		DTR_CONTROL_HANDSHAKE = 0x00000020,

		// 01 RTS flow control type
		RTS_CONTROL_ENABLE = 0x00001000,

		// 10 RTS flow control type
		RTS_CONTROL_HANDSHAKE = 0x00002000,

		// 11 RTS flow control type
		RTS_CONTROL_TOGGLE = 0x00003000,
	}
	#pragma warning restore 1591
}
