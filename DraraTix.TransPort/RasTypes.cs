/*
 * Declares the RAS enumerations and structures in the layouts the Win32 RAS functions expect, so
 * that the RAS imports of DLLImports can marshal them directly. The class types set dwSize from
 * Marshal.SizeOf when they are constructed. The struct types RASCONN, RASENTRYNAME and RASPPPIP
 * start with dwSize 0, so the caller must fill dwSize in before a call. CharSet.Auto marshals the
 * fixed-size strings as ANSI or Unicode, matching the API variant that is bound.
 */
using System;
using System.Runtime.InteropServices;

namespace DraraTix.TransPort
{
	// The RAS (dial-up networking) types that the RAS imports of DLLImports and the dial event
	// arguments name, in their Win32 layouts.

	/// <summary>Connection states reported while a RAS connection is dialled.</summary>
	public enum RASCONNState
	{
		/// <summary>
		/// OpenPort is 0 and each name after it counts up by one, so AuthCallback is 8 and
		/// SubEntryDisconnected is 23.
		/// </summary>
		OpenPort = 0, PortOpened, ConnectDevice, DeviceConnected, AllDevicesConnected,
		Authenticate, AuthNotify, AuthRetry, AuthCallback, AuthChangePassword, AuthProject,
		AuthLinkSpeed, AuthAck, ReAuthenticate, Authenticated, PrepareForCallback,
		WaitForModemReset, WaitForCallback, Projected, StartAuthentication, CallbackComplete,
		LogonNetwork, SubEntryConnected, SubEntryDisconnected,
		/// <summary>
		/// Interactive restarts the numbering at 0x1000, so RetryAuthentication through
		/// PasswordExpired are 0x1001 to 0x1003, and Connected at 0x2000 makes Disconnected 0x2001;
		/// the states are not one contiguous range, so compare against the names.
		/// </summary>
		Interactive = 0x1000, RetryAuthentication, CallbackSetByCaller, PasswordExpired,
		Connected = 0x2000, Disconnected
	}

	/// <summary>RAS error codes (the RASBASE range).</summary>
	public enum RasError
	{
		/// <summary>
		/// Only some RAS codes have names here; any other value cast to RasError stays a bare
		/// number, so a switch over it needs a default case.
		/// </summary>
		Success = 0,
		InvalidPortHandle = 601,
		PortAlreadyOpen = 602,
		CannotFindPhonebookEntry = 623,
		UserDisconnection = 631,
		PortNotAvailable = 633,
		LineBusy = 676,
		NoAnswer = 678,
		NoCarrier = 679,
		NoDialtone = 680
	}

	/// <summary>Kinds of RAS devices.</summary>
	public enum RasDeviceType
	{
		/// <summary>
		/// The values simply count up from Modem at 0 to PPPoE at 13.
		/// </summary>
		Modem, Isdn, X25, Vpn, Pad, Generic, Serial, FrameRelay, Atm, Sonet, SW56, Irda, Parallel, PPPoE
	}

	/// <summary>RASENTRY.dwfOptions bits.</summary>
	[Flags]
	public enum RasEntryOptions
	{
		/// <summary>
		/// Flag values combine with |; for example, UseCountryAndAreaCodes | SpecificIpAddr is 0x3.
		/// </summary>
		None = 0,
		UseCountryAndAreaCodes = 0x00000001,
		SpecificIpAddr = 0x00000002,
		SpecificNameServers = 0x00000004,
		IpHeaderCompression = 0x00000008,
		RemoteDefaultGateway = 0x00000010,
		DisableLcpExtensions = 0x00000020,
		TerminalBeforeDial = 0x00000040,
		TerminalAfterDial = 0x00000080,
		ModemLights = 0x00000100,
		SwCompression = 0x00000200,
		RequireEncryptedPw = 0x00000400,
		RequireMsEncryptedPw = 0x00000800,
		RequireDataEncryption = 0x00001000,
		NetworkLogon = 0x00002000,
		UseLogonCredentials = 0x00004000,
		PromoteAlternates = 0x00008000
	}

	/// <summary>RASENTRY.dwfNetProtocols bits.</summary>
	[Flags]
	public enum RasEntryProtocols
	{
		None = 0,
		NetBEUI = 0x00000001,
		Ipx = 0x00000002,
		Ip = 0x00000004
	}

	/// <summary>RASENTRY.dwFramingProtocol values.</summary>
	public enum RasEntryFramingProtocols
	{
		Ppp = 0x00000001,
		Slip = 0x00000002,
		Ras = 0x00000004
	}

	/// <summary>The projection asked of RasGetProjectionInfo.</summary>
	public enum RASPROJECTION
	{
		/// <summary>
		/// Each value names exactly one projection and is passed as it stands, never combined with
		/// another.
		/// </summary>
		Amb = 0x10000,
		PppNbf = 0x803F,
		PppIpx = 0x802B,
		PppIp = 0x8021,
		PppLcp = 0xC021,
		Slip = 0x20000
	}

	/// <summary>The RASDIALPARAMS structure.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public class RASDIALPARAMS
	{
		/// <summary>
		/// The RAS functions read dwSize to know which layout they were given, so it is set from
		/// the marshalled size of this class.
		/// </summary>
		public int dwSize = Marshal.SizeOf(typeof(RASDIALPARAMS));
		/// <summary>
		/// SizeConst counts characters including the terminator, so an entry name holds at most 256
		/// characters; a longer string is cut short when marshalled.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szEntryName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string szPhoneNumber;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string szCallbackNumber;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szUserName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szPassword;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string szDomain;
	}

	/// <summary>The RASCONN structure.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct RASCONN
	{
		/// <summary>
		/// As a struct, RASCONN starts with dwSize 0, so the caller sets it to
		/// Marshal.SizeOf(typeof(RASCONN)) before passing it to RAS.
		/// </summary>
		public int dwSize;
		public IntPtr hrasconn;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szEntryName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string szDeviceType;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string szDeviceName;
	}

	/// <summary>The RASCONNSTATUS structure.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public class RASCONNSTATUS
	{
		public int dwSize = Marshal.SizeOf(typeof(RASCONNSTATUS));
		/// <summary>
		/// rasconnstate comes back as one of the RASCONNState values, and dwError carries a RAS
		/// error code alongside it.
		/// </summary>
		public RASCONNState rasconnstate;
		public int dwError;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string szDeviceType;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string szDeviceName;
	}

	/// <summary>The RASENTRYNAME structure.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct RASENTRYNAME
	{
		public int dwSize;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szEntryName;
	}

	/// <summary>The RASDIALEXTENSIONS structure.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public class RASDIALEXTENSIONS
	{
		public int dwSize = Marshal.SizeOf(typeof(RASDIALEXTENSIONS));
		/// <summary>
		/// dwfOptions is a plain uint rather than a named enum, so its bits are set by number.
		/// </summary>
		public uint dwfOptions;
		public IntPtr hwndParent;
		public IntPtr reserved;
	}

	/// <summary>The RASDIALDLG structure.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public class RASDIALDLG
	{
		public int dwSize = Marshal.SizeOf(typeof(RASDIALDLG));
		public IntPtr hwndOwner;
		public int dwFlags;
		public int xDlg;
		public int yDlg;
		public int dwSubEntry;
		public int dwError;
		public IntPtr reserved;
		public IntPtr reserved2;
	}

	/// <summary>The RASPPPIP structure.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct RASPPPIP
	{
		/// <summary>
		/// RASPPPIP is a struct, so dwSize must be set before RasGetProjectionInfo with
		/// RASPROJECTION.PppIp fills it.
		/// </summary>
		public int dwSize;
		public int dwError;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string szIpAddress;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string szServerIpAddress;
	}
}
