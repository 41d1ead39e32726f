/*
 * Declares the native entry points this library calls: Windows CE core library functions for
 * memory, events, serial ports and timers, the RAS dial-up functions and the TAPI line functions.
 * Every method is static and internal, and the class cannot be instantiated, so managed wrappers
 * such as PlatformPort and ResetEvent call these directly and turn their results into managed
 * values. Handles from CreateFile, CreateEvent, RasDial, lineInitialize and lineOpen are raw
 * IntPtr values owned by the caller, who must release each with CloseHandle, RasHangUp,
 * lineShutdown or lineClose. Kernel calls report failure through a bool or int result, plus
 * Marshal.GetLastWin32Error where SetLastError is set; RAS calls return a uint error code and TAPI
 * calls an int result.
 */
using System;
using System.Runtime.InteropServices;
using DraraTix.TransPort.Structs;
namespace DraraTix.TransPort
{
	/// <summary>
	/// Lowest level interface to the operating system's API.
	/// It is internal so that the managed wrappers can give it a corresponding limited managed interface.
	/// </summary>
	internal sealed class DLLImports
	{
        #region Constants
        /// <summary>
        /// Windows CE keeps the kernel exports in coredll.dll, so Kernel32 names that library;
        /// Tapi32Dll names the same module, so the TAPI line functions below resolve from it as
        /// well.
        /// </summary>
        internal const string Kernel32 = "coredll.dll";
        internal const string RasDll = "rasapi32.dll";
        internal const string RasDlgDll = "rasdlg.dll";
        internal const string Tapi32Dll = "coredll.dll";
		#endregion
		#region Kernel
		#region Memory Management

        /// <summary>
        /// Returns an unmanaged block of the given byte size, or IntPtr.Zero on failure; the
        /// garbage collector does not track it, so it stays allocated until passed to LocalFree.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern IntPtr LocalAlloc(int flags, int bytes);


        /// <summary>
        /// Returns IntPtr.Zero on success and the handle it was given on failure, the reverse of
        /// most calls here.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern IntPtr LocalFree(IntPtr mem);
        #endregion
        #region Synchronization

        /// <summary>
        /// Returns 0 when the object is signalled and 258, the ResetEvent.WaitTimeout value, on
        /// timeout; a milliseconds value of -1 (Timeout.Infinite) waits without limit.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern int WaitForSingleObject(IntPtr handle, int milliseconds);

        /// <summary>
        /// With waitAll false the result is the index of the handle that fired, e.g. 2 for
        /// handles[2]; count must not exceed handles.Length because the native side reads that many
        /// entries.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern int WaitForMultipleObjects(int count, IntPtr[] handles, bool waitAll, int milliseconds);

        /// <summary>
        /// Returns a new event handle or IntPtr.Zero on failure; a null name gives an unnamed
        /// event, and the handle must later go to CloseHandle.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern IntPtr CreateEvent(IntPtr securityAttributes, bool manualReset, bool initialState, string name);

        /// <summary>
        /// Windows CE exports no SetEvent or ResetEvent; both go through EventModify with
        /// EVENT_SET (3) or EVENT_RESET (2).
        /// </summary>
        internal static bool SetEvent(IntPtr eventHandle) { return EventModify(eventHandle, 3) != 0; }

        /// <summary>
        /// Uses the same pattern as SetEvent, with the reset function code; true means EventModify
        /// returned nonzero.
        /// </summary>
        internal static bool ResetEvent(IntPtr eventHandle) { return EventModify(eventHandle, 2) != 0; }

        /// <summary>
        /// Returns nonzero on success; ResetEvent's EventFunction enum also defines 1 for pulse
        /// alongside the set and reset codes.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern int EventModify(IntPtr eventHandle, uint function);

        #endregion
        #region Thread Context

        /// <summary>
        /// SafeGetCurrentThreadId wraps this call with a managed fallback.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern int GetCurrentThreadId();
        #endregion
        #region Serial Communication

        /// <summary>
        /// Returns the open handle, or INVALID_HANDLE_VALUE on failure; because SetLastError is
        /// set, Marshal.GetLastWin32Error read right after the call gives the reason.
        /// </summary>
        [ DllImport(Kernel32, SetLastError = true)]
        internal static extern IntPtr CreateFile(
        string FileName,                    // file name
        uint DesiredAccess,                 // access mode
        int ShareMode,                      // share mode
        IntPtr SecurityAttributes,  // SD
        uint CreationDisposition,           // how to create
        uint FlagsAndAttributes,            // file attributes
        IntPtr TemplateFile                 // handle to template file
        );

        /// <summary>
        /// ResetEvent.Dispose zeroes its field before calling this, so a second Dispose skips the
        /// close instead of releasing the same handle twice.
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "CloseHandle")]
        internal static extern bool CloseHandle(IntPtr Object);

        /// <summary>
        /// The usual order is a read-modify-write: GetCommState fills the DCB, the caller changes
        /// fields, then SetCommState applies the whole structure.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern bool SetCommState(IntPtr File, [In] ref DCB DCB);

        [DllImport(Kernel32, SetLastError = true)]
        internal static extern bool GetCommState(IntPtr File, [In, Out] ref DCB DCB);

        /// <summary>
        /// Declared without SetLastError, so after a false result Marshal.GetLastWin32Error holds
        /// an earlier call's error, not this one's.
        /// </summary>
        [DllImport(Kernel32)]
        internal static extern bool SetCommTimeouts(IntPtr File, [In] ref COMMTIMEOUTS CommTimeouts);

        /// <summary>
        /// InQueue and OutQueue are byte counts for the driver's receive and transmit buffers.
        /// </summary>
        [DllImport(Kernel32)]
        internal static extern bool SetupComm(IntPtr File,	int InQueue, int	OutQueue);

        /// <summary>
        /// Reports success as a nonzero int rather than a bool; CommProp is filled in place by
        /// reference.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern int GetCommProperties(IntPtr File, ref COMMPROP CommProp);

        /// <summary>
        /// With Overlapped set to IntPtr.Zero the call blocks until finished; NumberOfBytesToWrite
        /// must not exceed Buffer.Length, and NumberOfBytesWritten can come back smaller than
        /// requested.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern bool WriteFile(
        IntPtr File,                // handle to file to write to
        Byte [] Buffer,             // pointer to data to write to file
        uint NumberOfBytesToWrite,  // number of bytes to write
        out uint NumberOfBytesWritten,   // pointer to number of bytes written
        IntPtr Overlapped           // pointer to structure needed for overlapped I/O
        );

        /// <summary>
        /// When bWait is true the call blocks until the operation finishes; lpOverlapped must be
        /// the same unmanaged OVERLAPPED block that was given to the I/O call.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern bool GetOverlappedResult(
            IntPtr hFile,				// handle of device
            IntPtr lpOverlapped,        // OVERLAPPED structure
            out uint nNumberOfBytesTransferred,  // amount of data transferred
            bool bWait );				// wait flag

		/// <summary>
		/// EventMask selects which comm events WaitCommEvent reports, so it has to be set before
		/// each wait.
		/// </summary>
		[DllImport(Kernel32)]
        internal static extern bool SetCommMask(IntPtr File,	uint EventMask);

        /// <summary>
        /// Two overloads: this one takes lpStat as a pointer so IntPtr.Zero can skip the status,
        /// and the next fills a COMSTAT; in both, lpErrors receives the pending error bits, which
        /// the call clears on the port.
        /// </summary>
        [DllImport(Kernel32)]
        internal static extern bool ClearCommError(IntPtr hFile, out uint lpErrors, IntPtr lpStat);
		
		[DllImport(Kernel32)]
        internal static extern bool ClearCommError(IntPtr hFile, out uint lpErrors, out COMSTAT cs);

		
		/// <summary>
		/// lpModemStat receives the modem control-line bits; the bool only says whether the query
		/// worked.
		/// </summary>
		[DllImport ( Kernel32)]
		internal static extern bool GetCommModemStatus ( 
			IntPtr hFile,                
			out uint lpModemStat 
			);
		
        // Synchronous I/O...
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern bool WaitCommEvent(IntPtr File, 
			ref int EvtMask, IntPtr Overlapped);

        [DllImport (Kernel32)]
        internal static extern bool CancelIo(IntPtr File);

        /// <summary>
        /// Flags choose which queues or pending operations are discarded; PlatformPort.PurgeComm
        /// turns a MissingMethodException from this call into false.
        /// </summary>
        [DllImport(Kernel32)]
        internal static extern bool PurgeComm(IntPtr File,	uint Flags);

        /// <summary>
        /// The [Out] attribute copies the native bytes back into Buffer; NumberOfBytesToRead must
        /// not exceed Buffer.Length, and NumberOfBytesRead may be smaller, even 0 when a read
        /// timeout expires.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern bool ReadFile	(
            IntPtr File,			// handle of file to read
            [Out] byte [] Buffer,						// pointer to buffer that receives data
            int NumberOfBytesToRead,				// number of bytes to read
            out int NumberOfBytesRead,			// pointer to number of bytes read
            IntPtr Overlapped);					// pointer to structure for data


        #endregion
        #region Miscelaneous High Performance

		/// <summary>
		/// Frequency is counter ticks per second, so seconds equal a tick difference divided by it,
		/// e.g. 250,000 ticks at 1,000,000 per second is 0.25 s; returns false when no
		/// high-resolution counter exists.
		/// </summary>
		[DllImport ( Kernel32, SetLastError=true)]
		internal static extern bool QueryPerformanceFrequency ( out long frequency );

		/// <summary>
		/// The raw tick value has no fixed origin, so read it before and after the timed work and
		/// subtract.
		/// </summary>
		[DllImport ( Kernel32, SetLastError=true)]
		internal static extern bool QueryPerformanceCounter ( out long tick );

		#endregion
        #region Com Port Interface

        /// <summary>
        /// Func is a native escape code passed through unchanged.
        /// </summary>
        [DllImport (Kernel32, SetLastError= true)]
	    internal static extern bool EscapeCommFunction (
	    IntPtr File, 
	    uint Func);

        /// <summary>
        /// size is in/out: on entry it gives the bytes available for cc, on return the bytes used
        /// or needed.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern bool GetDefaultCommConfig([In]string name, [Out]COMMCONFIG cc, [In, Out]ref uint size);

        [DllImport(Kernel32, SetLastError = true)]
        internal static extern bool SetDefaultCommConfig([In]string name, [In]COMMCONFIG cc, [In]uint size);

        #endregion
		#endregion
		#region Network - Ras

        /// <summary>
        /// Returns 0 on success or a RAS error code; lphRasConn must be IntPtr.Zero on entry to
        /// start a new connection and receives the handle that RasHangUp releases. lpvNotifier is
        /// marshalled to a function pointer, so the caller must keep that delegate referenced while
        /// the dial can still call it.
        /// </summary>
        [DllImport(RasDll)]
        internal static extern uint RasDial(
            RASDIALEXTENSIONS lpRasDialExtensions,
            string lpszPhonebook,
            RASDIALPARAMS lpRasDialParams,
            uint dwNotifierType,
            Delegate lpvNotifier,
            ref IntPtr lphRasConn);
		
        /// <summary>
        /// Shows the system dial dialog; true means a connection was made.
        /// </summary>
        [DllImport(RasDlgDll)]
        internal static extern bool RasDialDlg(
            string lpszPhonebook,
            string lpszEntry,
            string lpszPhoneNumber,
            RASDIALDLG lpInfo);

        /// <summary>
        /// lpcb is the byte size of lprasconn; when it is too small the call fails and sets lpcb to
        /// the size needed, otherwise lpcConnections counts the filled entries. RasEnumEntries and
        /// RasEnumDevices follow the same size protocol.
        /// </summary>
        [DllImport(RasDll)]
     	internal static extern uint RasEnumConnections(
            [In,Out] RASCONN[] lprasconn,
            ref int lpcb,
            out int lpcConnections);

        [DllImport(RasDll)]
        internal static extern uint RasEnumEntries(
            string reserved,
            string lpszPhonebook,
            [In,Out] RASENTRYNAME[] lprasentryname,
            ref int lpcb,
            out int lpcEntries);

		/// <summary>
		/// lpRASCONNState is filled in place for a connection handle from RasDial or
		/// RasEnumConnections.
		/// </summary>
		[DllImport(RasDll)]
        internal static extern uint RasGetConnectStatus(
            IntPtr hrasconn,
            [In,Out] RASCONNSTATUS lpRASCONNState);

        /// <summary>
        /// The native side writes the text into lpszErrorString, which holds cBufSize characters.
        /// </summary>
        [DllImport(RasDll)]
        internal static extern uint RasGetErrorString(
            uint uErrorValue,
            System.Text.StringBuilder lpszErrorString,
            [In] int cBufSize);

        /// <summary>
        /// After this returns, hrasconn must not be used again.
        /// </summary>
        [DllImport(RasDll)]
        internal static extern uint RasHangUp(
            IntPtr hrasconn);

        [DllImport(RasDll)]
        internal static extern uint RasCreatePhonebookEntry(
            IntPtr hwnd,
            string pszPhonebook);

        [DllImport(RasDll)]
        internal static extern uint RasEditPhonebookEntry(
            IntPtr hwnd,
            string lpszPhonebook,
            string lpszEntryName);

        [DllImport(RasDll)]
	    internal static extern uint RasSetEntryDialParams(
		    string lpszPhonebook,  
		    RASDIALPARAMS lprasdialparams,  
		    out bool fRemovePassword); 

	    /// <summary>
	    /// lprasdialparams names the entry on input and is filled with its stored values;
	    /// lpfPassword reports whether a password came back.
	    /// </summary>
	    [DllImport(RasDll)] 
	    internal static extern uint RasGetEntryDialParams(
		string lpszPhonebook,         
		[In,Out] RASDIALPARAMS lprasdialparams, 
            out bool lpfPassword);        

        [DllImport(RasDll)]
        internal static extern uint RasEnumDevices(
            [In,Out] RASDEVINFO[] lpRasDevInfo,
            ref int lpcb,
            out int lpcDevices);

        /// <summary>
        /// lpdwEntryInfoSize is in/out as the byte size of lpRasEntry; the device-info arguments
        /// are plain ints rather than pointers, so no device-info buffer can be passed through this
        /// signature.
        /// </summary>
        [DllImport(RasDll)]
        internal static extern uint RasGetEntryProperties(
            string lpszPhonebook,               
            string lpszEntry,                   
            [In,Out] ref RASENTRY lpRasEntry,   
            [In,Out] ref int lpdwEntryInfoSize, 
            int lpbDeviceInfo,                  
            int lpdwDeviceInfoSize);

        /// <summary>
        /// dwEntryInfoSize gives the byte size of lpRasEntry; the device-info arguments are ints
        /// here, as in RasGetEntryProperties.
        /// </summary>
        [DllImport(RasDll)] 
        internal static extern uint RasSetEntryProperties(
            string lpszPhonebook,
            string lpszEntry,           
            ref RASENTRY lpRasEntry,     
            int dwEntryInfoSize,
            int lpbDeviceInfo,
            int dwDeviceInfoSize);      
        
        [DllImport(RasDll)]
        internal static extern uint RasRenameEntry(
            string lpszPhonebook,
            string lpszOldEntry,
            string lpszNewEntry);

        [DllImport(RasDll)]
        internal static extern uint RasDeleteEntry(
            string lpszPhonebook,
            string lpszEntry);

        /// <summary>
        /// Returns 0 when the name is valid and not already used by an entry, otherwise a RAS error
        /// code.
        /// </summary>
        [DllImport(RasDll)] 
        internal static extern uint RasValidateEntryName(
            string lpszPhonebook,
            string lpszEntry);

        /// <summary>
        /// The counters written into lpRAS_STATS are the ones RasClearConnectionStatistics resets.
        /// </summary>
        [DllImport(RasDll)]
        internal static extern uint RasGetConnectionStatistics(
            IntPtr hrasconn,
            ref RAS_STATS lpRAS_STATS);

        [DllImport(RasDll)]
        internal static extern uint RasClearConnectionStatistics(
            IntPtr hrasconn);

        /// <summary>
        /// rasprojection selects which protocol's projection to read; the result lands in a
        /// RASPPPIP, with projectionsize in/out as its byte size.
        /// </summary>
        [DllImport(RasDll)]
        internal static extern uint RasGetProjectionInfo(
            IntPtr hrasconn, 
            RASPROJECTION rasprojection, 
            ref RASPPPIP projection, 
            ref int projectionsize);

        #endregion
        #region Tapi

        /// <summary>
        /// TAPI line calls return a negative error code on failure; asynchronous ones such as
        /// lineAccept, lineAnswer, lineDrop and lineMakeCall return a positive request id, and
        /// their outcome arrives later as a reply message.
        /// </summary>
        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineAccept (
            IntPtr Call, 
            byte[] UserUserInfo, 
            uint Size
            );

        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineAnswer (
            IntPtr Call,
            byte [] UserUserInfo,
            uint Size
            );

        /// <summary>
        /// Closes a handle from lineOpen; calls made on it afterwards are invalid.
        /// </summary>
        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineClose (
            IntPtr Line
            );

        [DllImport (Tapi32Dll)]
        internal static extern int lineConfigDialog (
            uint DeviceID, 
            IntPtr Owner, 
            string DeviceClass
            );

        /// <summary>
        /// Frees a call handle once the call has ended, for example after lineDrop.
        /// </summary>
        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineDeallocateCall (
            IntPtr Call
            );

        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineDrop (
            IntPtr Call, 
            string UserInfo, 
            uint Size
            );

        /// <summary>
        /// AddressCaps, and the IntPtr buffers of lineGetCallInfo and lineGetDevCaps, point to
        /// caller-owned unmanaged memory such as a LocalAlloc block, whose leading total-size field
        /// tells TAPI how much it may fill.
        /// </summary>
        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineGetAddressCaps (
            IntPtr LineApp, 
            uint DeviceID, 
            uint AddressID, 
            uint APIVersion, 
            uint ExtVersion, 
            IntPtr AddressCaps
            );

        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineGetCallInfo (
            IntPtr Call, 
            IntPtr CallInfo
            );

        [DllImport (Tapi32Dll)]
        internal static extern int lineGetCallStatus (
            IntPtr Call, 
            LINECALLSTATUS CallStatus
            );

		[DllImport (Tapi32Dll, SetLastError=true)]
		internal static extern int lineGetDevCaps (
			IntPtr LineApp,
			uint	DeviceID,
			uint	APIVersion,
			uint	ExtVersion,
			IntPtr	LineDevCaps
            );

        /// <summary>
        /// DeviceConfig is filled by reference, and its total-size field must be set before the
        /// call.
        /// </summary>
        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineGetDevConfig (
            uint DeviceID,
            ref varString DeviceConfig,
            string DeviceClass
            );

        /// <summary>
        /// Select says whether Line, AddressID or Call identifies the target; DeviceClass names the
        /// kind of id wanted.
        /// </summary>
        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineGetID (
            IntPtr Line, 
            uint AddressID,
            IntPtr Call,
            uint Select,
            ref varString DeviceID,
            string DeviceClass
            );

        /// <summary>
        /// The CallBack delegate becomes a native function pointer, so it must stay referenced
        /// until lineShutdown; NumDevices counts the line device ids, numbered from 0.
        /// </summary>
        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineInitialize (
            out IntPtr LineApp, 
            IntPtr AppHandle, 
            LineCallbackFunc CallBack,
            string AppName,
            out uint NumDevices
            );

        /// <summary>
        /// APIVersion is in/out: the highest version supported on entry and the version in use on
        /// return; messages can be pulled with lineGetMessage.
        /// </summary>
        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineInitializeEx (
            out IntPtr LineApp, 
            IntPtr AppHandle, 
            IntPtr CallbackFunction,
            string FriendlyAppName,
            out uint NumDevices,
            ref uint APIVersion,
            ref LINEINITIALIZEEXPARAMS LineInitializeExParams
            );
		
        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineMakeCall (
            IntPtr Line, 
            out IntPtr Call, 
            string DestAddress, 
            uint CountryCode, 
            IntPtr CallParams
            );

        /// <summary>
        /// Returns in APIVersion the highest version within APILowVersion..APIHighVersion that both
        /// sides support, for later lineOpen and lineGetDevCaps calls on the same DeviceID.
        /// </summary>
        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineNegotiateAPIVersion (
            IntPtr LineApp,				
            uint DeviceID,			
            uint APILowVersion,		
            uint APIHighVersion,	
            out uint APIVersion,		
            out LINEEXTENSIONID ExtensionID	
            );

        /// <summary>
        /// Line receives the open handle, which lineClose releases; CallbackInstance is handed back
        /// with each message for this line.
        /// </summary>
        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineOpen (
            IntPtr LineApp, 
            uint DeviceID, 
            out IntPtr Line, 
            uint APIVersion, 
            uint ExtVersion, 
            IntPtr CallbackInstance, 
            LineCallPrivilege Privileges, 
            LineMediaModes MediaModes, 
            LINECALLPARAMS CallParams
            );
			
		[DllImport (Tapi32Dll, SetLastError=true)]
		internal static extern int lineSetStatusMessages (
			IntPtr Line,
			LineDevState LineStates,
			LINEADDRESSSTATE AddressStates
            );
		
		/// <summary>
		/// Releases the application handle from lineInitialize or lineInitializeEx.
		/// </summary>
		[DllImport (Tapi32Dll, SetLastError=true)]
		internal static extern int lineShutdown (
			IntPtr Tapi
            );

        [DllImport (Tapi32Dll, SetLastError=true)]
        internal static extern int lineTranslateAddress (
            IntPtr	LineApp, 				// line application handle
            uint	DeviceID,			// if of line device
            uint	APIVersion,			// highest version supported
            string AddressIn,				// pointer to a null-ter-
                                            // minated ASCII string
                                            // containing the dialable
                                            // number
            uint	Card,					// reserved, set to 0
            uint	TranslateOptions,		// expanded options for
                                            // return info
            IntPtr	TranslateOutput		// ptr to
                                            // structure to
                                            // hold return
                                            // info
            );

        [DllImport (Tapi32Dll)]
        internal static extern int lineTranslateDialog (
            IntPtr LineApp, 			// line application handle
            uint	DeviceID,		// if of line device
            uint	APIVersion,		// highest version supported
            IntPtr	Owner,			// parent window
            string	AddressIn			// dialable number
            );

        /// <summary>
        /// Waits up to Timeout milliseconds for the next message and copies it into the unmanaged
        /// block at MessagePtr.
        /// </summary>
        [DllImport (Tapi32Dll)]
        internal static extern int lineGetMessage (
        	IntPtr LineApp,	// line application handle
        	IntPtr	MessagePtr,
        	int	Timeout
            );

		#endregion
		#region Private Constructor
		/// <summary>
		/// Private, so no instance can be created; every method here is static.
		/// </summary>
		private DLLImports()
		{
		}
		#endregion
		#region Static Methods
		/// <summary>
		/// Prefers the native thread id; if that call throws MissingMethodException it falls back
		/// to the current managed thread's hash code, so callers get an int either way.
		/// </summary>
		internal static int SafeGetCurrentThreadId()
		{
			try
			{
				return GetCurrentThreadId();
			}
			catch (MissingMethodException)
			{
				// this should always return a unique thread id
				return System.Threading.Thread.CurrentThread.GetHashCode();
			}
		}
		#endregion
	}
}
