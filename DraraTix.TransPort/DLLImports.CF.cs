namespace DraraTix.TransPort
{
    using System;
    using System.Threading;
    using System.Runtime.InteropServices;
    using DraraTix.TransPort.Structs;

    /// <summary>
    /// Native entry points for the serial, dial-up networking and telephony APIs; the names are
    /// bound by DLL name at first call, so a missing DLL fails only when a member is used.
    /// </summary>
    internal sealed class DLLImports
    {
        internal const string Kernel32 = "kernel32.dll";
        internal const string RasDll   = "rasapi32.dll";
        internal const string RasDlgDll = "rasdlg.dll";
        internal const string Tapi32Dll = "Tapi32.dll";

        /// <summary>
        /// LocalAlloc flags: fixed memory, zero-filled.
        /// </summary>
        internal const int LPTR = 0x40;

        private DLLImports() { }

        [DllImport(Kernel32, SetLastError = true)]
        internal static extern IntPtr LocalAlloc(int flags, int bytes);
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern IntPtr LocalFree(IntPtr mem);

        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int WaitForSingleObject(IntPtr handle, int milliseconds);
        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int WaitForMultipleObjects(int count, IntPtr[] handles, bool waitAll, int milliseconds);

        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr CreateEvent(IntPtr securityAttributes, bool manualReset, bool initialState, string name);

        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetEvent(IntPtr eventHandle);
        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool ResetEvent(IntPtr eventHandle);
        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int EventModify(IntPtr eventHandle, uint function);

        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int GetCurrentThreadId();

        /// <summary>
        /// When the native call cannot be found, falls back to the managed thread's hash code, so
        /// the value is an identifier but not always the operating system thread id.
        /// </summary>
        internal static int SafeGetCurrentThreadId()
        {
            try
            {
                return GetCurrentThreadId();
            }
            catch (MissingMethodException)
            {
                return Thread.CurrentThread.GetHashCode();
            }
        }

        //
        //  CE-specific Comm Port API
        //
        #region CE-specific Comm Port API
        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr CreateFile(
            string FileName,
            uint DesiredAccess,
            int ShareMode,
            IntPtr SecurityAttributes,
            uint CreationDisposition,
            uint FlagsAndAttributes,
            IntPtr TemplateFile);

        /// <summary>
        /// No SetLastError, so Marshal.GetLastWin32Error is not meaningful after these calls.
        /// </summary>
        [DllImport(Kernel32, CharSet = CharSet.Auto)]
        internal static extern bool CloseHandle(IntPtr Object);

        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetCommState(IntPtr File, [In] ref DCB DCB);

        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool GetCommState(IntPtr File, [In, Out] ref DCB DCB);

        [DllImport(Kernel32, CharSet = CharSet.Auto)]
        internal static extern bool SetCommTimeouts(IntPtr File, [In] ref COMMTIMEOUTS CommTimeouts);

        [DllImport(Kernel32, CharSet = CharSet.Auto)]
        internal static extern bool SetupComm(IntPtr File, int InQueue, int OutQueue);

        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int GetCommProperties(IntPtr File, ref COMMPROP CommProp);

        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool WriteFile(IntPtr File, byte[] Buffer, uint NumberOfBytesToWrite, out uint NumberOfBytesWritten, IntPtr Overlapped);
        
        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool GetOverlappedResult(IntPtr hFile, IntPtr lpOverlapped, out uint nNumberOfBytesTransferred, bool bWait);

        /// <summary>
        /// Without SetLastError, a failed mask change cannot be diagnosed through
        /// GetLastWin32Error.
        /// </summary>
        [DllImport(Kernel32, CharSet = CharSet.Auto)]
        internal static extern bool SetCommMask(IntPtr File, uint EventMask);

        [DllImport(Kernel32, CharSet = CharSet.Auto)]
        internal static extern bool ClearCommError(IntPtr hFile, out uint lpErrors, IntPtr lpStat);
        [DllImport(Kernel32, CharSet = CharSet.Auto)]
        internal static extern bool ClearCommError(IntPtr hFile, out uint lpErrors, out COMSTAT cs);

        [DllImport(Kernel32, CharSet = CharSet.Auto)]
        internal static extern bool GetCommModemStatus(IntPtr hFile, out uint lpModemStat);
        
        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool WaitCommEvent(IntPtr File, ref int EvtMask, IntPtr Overlapped);
        
        [DllImport(Kernel32, CharSet = CharSet.Auto)]
        internal static extern bool CancelIo(IntPtr File);

        [DllImport(Kernel32, CharSet = CharSet.Auto)]
        internal static extern bool PurgeComm(IntPtr File, uint Flags);

        /// <summary>
        /// NumberOfBytesRead is valid only when the call completes synchronously; with an
        /// overlapped structure a pending read leaves it unreliable.
        /// </summary>
        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool ReadFile(IntPtr File, [Out] byte[] Buffer, int NumberOfBytesToRead, out int NumberOfBytesRead, IntPtr Overlapped);

        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool QueryPerformanceFrequency(out long frequency);
        
        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool QueryPerformanceCounter(out long tick);

        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool EscapeCommFunction(IntPtr File, uint Func);

        /// <summary>
        /// COMMCONFIG is passed as a class, so it is marshalled by reference and filled in place.
        /// </summary>
        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool GetDefaultCommConfig([In] string name, [Out] COMMCONFIG cc, [In, Out] ref uint size);

        [DllImport(Kernel32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetDefaultCommConfig([In] string name, [In] COMMCONFIG cc, [In] uint size);
        #endregion


		#region RAS API
		/// <summary>
		/// The notifier delegate must stay referenced by the caller while the dial runs, or the
		/// garbage collector can reclaim it before the callback fires.
		/// </summary>
		[DllImport(RasDll, CharSet = CharSet.Auto)]
		internal static extern uint RasDial(
			RASDIALEXTENSIONS lpRasDialExtensions, 
			string lpszPhonebook,
			RASDIALPARAMS lpRasDialParams, 
			uint dwNotifierType,
			Delegate lpvNotifier,
			ref IntPtr lphRasConn); 

		[DllImport(RasDlgDll, CharSet = CharSet.Auto)]
		internal static extern bool RasDialDlg(
			string lpszPhonebook, 
			string lpszEntry, 
			string lpszPhoneNumber,
			RASDIALDLG lpInfo);

		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint RasEnumConnections(
			[In, Out] RASCONN[] lprasconn, 
			ref int lpcb, 
			out int lpcConnections);

		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint RasEnumEntries(
			[In] string reserved,
			[In] string lpszPhonebook, 
			[In, Out] RASENTRYNAME[] lprasentryname,
			ref int lpcb, 
			out int lpcEntries);

		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint RasGetConnectStatus(
			IntPtr hrasconn, 
			[In, Out] RASCONNSTATUS lpRASCONNState);

		/// <summary>
		/// The native call writes the error text into lpszErrorString, which holds cBufSize
		/// characters.
		/// </summary>
		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint  RasGetErrorString(
			uint uErrorValue,
			System.Text.StringBuilder lpszErrorString,
			[In] int cBufSize
			);

		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint  RasHangUp(
			IntPtr hrasconn
			);
	
		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint RasCreatePhonebookEntry(
		    IntPtr hwnd,
		    string pszPhonebook
		    );

		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint RasEditPhonebookEntry(
		    IntPtr hwnd,
		    string lpszPhonebook,
		    string lpszEntryName
		    );

		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint RasSetEntryDialParams(
			[In] string lpszPhonebook,
			[In] RASDIALPARAMS lprasdialparams,
			bool fRemovePassword);

		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint RasGetEntryDialParams(
			[In] string lpszPhonebook,
			[In, Out] RASDIALPARAMS lprasdialparams,
			out bool lpfPassword);

		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint RasEnumDevices(
			[In, Out] RASDEVINFO[] lpRasDevInfo,
			ref int lpcb,
			out int lpcDevices);

		/// <summary>
		/// The device info arguments are plain ints, so only zero can be passed in place of the
		/// native pointers.
		/// </summary>
		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint RasGetEntryProperties(
			[In] string lpszPhonebook,
			[In] string      lpszEntry,
			[In, Out] ref RASENTRY lpRasEntry,
			[In, Out] ref int lpdwEntryInfoSize,
			int lpbDeviceInfo,
			int lpdwDeviceInfoSize);

		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint RasSetEntryProperties(
			[In] string lpszPhonebook,
			[In] string lpszEntry,
			[In] ref RASENTRY lpRasEntry,
			int dwEntryInfoSize,
			int lpbDeviceInfo,
			int dwDeviceInfoSize);

		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint  RasRenameEntry(
			[In] string lpszPhonebook,
			[In] string lpszOldEntry,
			[In] string lpszNewEntry);

		/// Return Type: DWORD->unsigned int
		///lpszPhonebook: LPCWSTR->WCHAR*
		///lpszEntry: LPCWSTR->WCHAR*
		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint  RasDeleteEntry(
			[In] string lpszPhonebook,
			[In] string lpszEntry);

		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint  RasValidateEntryName(
			[In] string lpszPhonebook,
			[In] string lpszEntry);

		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint  RasGetConnectionStatistics(
			IntPtr hrasconn,
			ref RAS_STATS lpRAS_STATS);

		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint  RasClearConnectionStatistics(
			IntPtr hrasconn);
	


		[DllImport(RasDll, CharSet=CharSet.Auto)]
		internal static extern uint RasGetProjectionInfo(
			IntPtr hrasconn,
			RASPROJECTION rasprojection,
			ref RASPPPIP projection,
			ref int projectionsize);

		#endregion

		#region TAPI API
		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineAccept(IntPtr Call, byte[] UserUserInfo, uint Size);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineAnswer(IntPtr Call, byte[] UserUserInfo, uint Size);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineClose(IntPtr Line);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto)]
		internal static extern int lineConfigDialog(uint DeviceID, IntPtr Owner, string DeviceClass);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineDeallocateCall(IntPtr Call);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineDrop(IntPtr Call, string UserInfo, uint Size);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineGetAddressCaps(
			IntPtr LineApp, uint DeviceID, uint AddressID, uint APIVersion,
			uint ExtVersion, IntPtr AddressCaps);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineGetCallInfo(IntPtr Call, IntPtr CallInfo);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto)]
		internal static extern int lineGetCallStatus(IntPtr Call, LINECALLSTATUS CallStatus);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineGetDevCaps(
			IntPtr LineApp, uint DeviceID, uint APIVersion, uint ExtVersion, 
			IntPtr LineDevCaps);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineGetDevConfig(
			uint DeviceID,
			ref varString DeviceConfig,
			string DeviceClass);
		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineGetID(IntPtr Line, uint AddressID, IntPtr Call, uint Select, ref varString DeviceID, string DeviceClass);

		/// <summary>
		/// The callback delegate must be kept alive by the caller for as long as the line
		/// application is initialised.
		/// </summary>
		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineInitialize(out IntPtr LineApp, IntPtr AppHandle, LineCallbackFunc CallBack, string AppName, out uint NumDevices);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineInitializeEx(out IntPtr LineApp, IntPtr AppHandle, IntPtr CallbackFunction, string FriendlyAppName, out uint NumDevices, ref uint APIVersion, ref LINEINITIALIZEEXPARAMS LineInitializeExParams);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineMakeCall(IntPtr Line, out IntPtr Call, string DestAddress, uint CountryCode, IntPtr CallParams);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineNegotiateAPIVersion(IntPtr LineApp, uint DeviceID, uint APILowVersion, uint APIHighVersion, out uint APIVersion, out LINEEXTENSIONID ExtensionID);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineOpen(IntPtr LineApp, uint DeviceID, out IntPtr Line, uint APIVersion, uint ExtVersion, IntPtr CallbackInstance, LineCallPrivilege Privileges, LineMediaModes MediaModes, LINECALLPARAMS CallParams);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineSetStatusMessages(IntPtr Line, LineDevState LineStates, LINEADDRESSSTATE AddressStates);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineShutdown(IntPtr Tapi);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto, SetLastError = true)]
		internal static extern int lineTranslateAddress(
			IntPtr LineApp, uint DeviceID, uint APIVersion, string AddressIn,
			uint Card, uint TranslateOptions, IntPtr TranslateOutput);

		[DllImport(Tapi32Dll, CharSet=CharSet.Auto)]
		internal static extern int lineTranslateDialog(IntPtr LineApp, uint DeviceID, uint APIVersion, IntPtr Owner, string AddressIn);

        /// <summary>
        /// Timeout is in milliseconds, matching the other waits in this class.
        /// </summary>
        [DllImport(Tapi32Dll, CharSet = CharSet.Auto)]
        internal static extern int lineGetMessage(IntPtr LineApp, IntPtr MessagePtr, int Timeout);

		#endregion
    }
}
