/*
 * Declares managed copies of the Windows RAS structures (device info, phone-book entry, link
 * statistics) so they can be marshalled to and from native code. Each structure is laid out
 * sequentially with Unicode characters and fixed-length inline string buffers, so field order and
 * sizes must match the native layout exactly. Properties mostly pass values straight through.
 * RASENTRY casts its raw integers to enums, and its DeviceType property converts between the
 * stored lowercase token and RasDeviceType through RasDeviceTypeConverter. RasIPAddress turns its
 * four stored bytes into an IPAddress, with a byte order that depends on the platform.
 */
using System;
using System.Net;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace DraraTix.TransPort
{
  /// <summary>
  /// Sequential layout with CharSet.Unicode makes the marshaller lay out fields in declared order
  /// with two-byte characters. Each ByValTStr SizeConst counts characters including the terminating
  /// null, so the device type holds at most 16 characters and the name at most 128.
  /// </summary>
  [StructLayoutAttribute(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  public struct RASDEVINFO
  {
    /// <summary>
    /// This leading byte count is how the RAS API identifies the structure version. It is internal,
    /// so only code in this assembly can fill it before a call.
    /// </summary>
    internal Int32 Size;
    [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst=17)]
    internal string _DeviceType;
    [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst=129)]
    internal string _DeviceName;

    public string DeviceType
    {
      get { return _DeviceType; }
      set { _DeviceType = value;}
    }

    public string DeviceName
    {
      get { return _DeviceName; }
      set { _DeviceName = value;}
    }
  }
  
  [StructLayoutAttribute(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  public struct RasIPAddress
  {
    /// <summary>
    /// Four raw bytes are kept inline in declared order, so each address takes exactly four bytes
    /// inside RASENTRY.
    /// </summary>
    byte a;
    byte b;
    byte c;
    byte d;
    
    public IPAddress ToIPAddress()
    {
      string IPAddressString;

      //LSBFIRST Byteorder
      if (Environment.OSVersion.Platform == System.PlatformID.WinCE)
      {
        IPAddressString = String.Format("{0}.{1}.{2}.{3}", d,c,b,a);
      }
      //MSBFIRST Byteorder
      else
      {
        IPAddressString = String.Format("{0}.{1}.{2}.{3}", a,b,c,d);
      }
      return IPAddress.Parse(IPAddressString);
    }
  }

  /* Struct satisfies RASENTRY v.5.01.2600.0 Aug 2001 */
  [StructLayoutAttribute(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  public struct RASENTRY
  {
    /// <summary>
    /// The leading byte count that the native API reads. It is internal, so code outside the
    /// assembly cannot set it.
    /// </summary>
    internal Int32 Size; 
    private Int32 _OptionsFlags;
    private Int32 _CountryId;
    private Int32 _CountryCode;
    /// <summary>
    /// SizeConst values are character counts including the null terminator. For example, the area
    /// code holds at most 10 characters and the phone number at most 128.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=11)]
    private string _AreaCode;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=129)]
    private string _LocalPhoneNumber;
    private Int32 _AlternateOffset;
    /// <summary>
    /// The five addresses are embedded inline at four bytes each, which keeps every later field at
    /// its native offset.
    /// </summary>
    private RasIPAddress _IpAddress;
    private RasIPAddress _IPAddressDns;
    private RasIPAddress _IPAddressDnsAlt;
    private RasIPAddress _IPAddressWins;
    private RasIPAddress _IPAddressWinsAlt;
    private Int32 _FrameSize;
    private Int32 _NetProtocolFlags;
    private Int32 _FramingProtocol;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)]
    private string _Script;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)]
    private string _AutodialDll;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)]  
    private string _AutodialFunction;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=17)]
    private string _DeviceType;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=129)]
    private string _DeviceName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=33)]
    private string _X25PadType;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=201)]
    private string _X25Address;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=201)]
    private string _X25Facilities;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=201)]
    private string _X25UserData;
    private Int32 _Channels;
    /// <summary>
    /// The two reserved integers keep the layout aligned. Their properties have no setter, so they
    /// hold only what the native side wrote, or zero.
    /// </summary>
    private Int32 _Reserved1;
    private Int32 _Reserved2;
    private Int32 _SubEntries;
    private Int32 _DialMode;
    private Int32 _DialExtraPercent;
    private Int32 _DialExtraSampleSeconds;
    private Int32 _HangupExtraPercent;
    private Int32 _HangupExtraSampleSeconds;
    private Int32 _IdleDisconnectSeconds;

    /// <summary>
    /// The enum-typed properties cast to and from the raw Int32 that the native layout needs. The
    /// cast does not validate, so undefined bit combinations pass through unchanged.
    /// </summary>
    public RasEntryOptions OptionsFlags
    {
      get{ return (RasEntryOptions)_OptionsFlags; }
      set{ _OptionsFlags = (Int32)value; }
    }

    public Int32 CountryId
    {
      get { return _CountryId; }
      set { _CountryId = value;}
    }

    public Int32 CountryCode
    {
      get { return _CountryCode; }
      set { _CountryCode = value;}
    }
    
    public string AreaCode
    {
      get	{	return _AreaCode; }
      set { _AreaCode = value; }
    }
    
    public string LocalPhoneNumber
    {
      get	{	return _LocalPhoneNumber; }
      set { _LocalPhoneNumber = value; }
    }
    
    public Int32 AlternateOffset
    {
      get { return _AlternateOffset; }
      set	{	_AlternateOffset = value;}
    }
    
    public RasIPAddress IpAddress
    {
      get { return _IpAddress; }
      set	{	_IpAddress = value; }
    }
    
    public RasIPAddress IPAddressDns
    {
      get { return _IPAddressDns; }
      set	{	_IPAddressDns = value; }
    }

    public RasIPAddress IPAddressDnsAlt
    {
      get { return _IPAddressDnsAlt; }
      set	{	_IPAddressDnsAlt = value; }
    }

    public RasIPAddress IPAddressWins
    {
      get { return _IPAddressWins; }
      set	{	_IPAddressWins = value; }
    }

    public RasIPAddress IPAddressWinsAlt
    {
      get { return _IPAddressWinsAlt; }
      set	{ _IPAddressWinsAlt = value; }
    }

    public Int32 FrameSize
    {
      get { return _FrameSize; }
      set { _FrameSize = value; }
    }

    public RasEntryProtocols NetProtocolFlags
    {
      get { return (RasEntryProtocols)_NetProtocolFlags; }
      set { _NetProtocolFlags = (Int32)value; }
    }

    public RasEntryFramingProtocols FramingProtocol
    {
      get { return (RasEntryFramingProtocols)_FramingProtocol; }
      set { _FramingProtocol = (Int32)value; }
    }

    public string Script
    {
      get { return _Script; }
      set { _Script = value; }
    }

    public string AutodialDll
    {
      get	{ return _AutodialDll; }
      set	{ _AutodialDll = value; }
    }

    public string AutodialFunction
    {
      get	{	return _AutodialFunction; }
      set	{ _AutodialFunction = value; }
    }

    /// <summary>
    /// A non-empty token goes through RasDeviceTypeConverter, which trims and lowercases it. For
    /// example, " ISDN " becomes Isdn, and any unrecognised token throws InvalidCastException. The
    /// field must not be null here, or the Length check throws.
    /// </summary>
    public RasDeviceType DeviceType
    {
      get
      {
        if(_DeviceType.Length>0)
        {
          //In Ceb hat das Device-Object überlicherweise den Standard-Namen "modem" im DeviceType stehen.
          //Wird das nicht umgewandelt, kann die Klasse nie eine Verbindung hergestellen, weil die Enum RasDeviceType
          //den Wert "_modem" hat. Aus diesem Grund wird es hier umgewandelt.
          //DeviceName muß in Ceb nicht angepasst werden, weil dort der device-Object Name im
          //DeviceName steht und nicht im DeviceType.
          RasDeviceType d = RasDeviceTypeConverter.FromString(_DeviceType);
          return d;
        }
        else
        {
          // The getter writes the default back so that the stored token agrees with the returned
          // value. The write persists only when the getter runs on a mutable variable rather than
          // a copy.
          _DeviceType="modem";  //Setzen wir auf Modem als default
          return RasDeviceType.Modem;
        }
      }
      // Stores the enum name in lowercase, such as FrameRelay becoming "framerelay" or PPPoE
      // becoming "pppoe". Each name the converter lists therefore reads back as the same enum
      // value.
      set { _DeviceType = value.ToString().ToLower(); }
    }

    public string DeviceName
    {
      get { return _DeviceName; }
      set { _DeviceName = value;}
    }

    public string X25PadType
    {
      get { return _X25PadType; }
      set { _X25PadType = value; }
    }

    public string X25Address
    {
      get	{	return _X25Address; }
      set	{	_X25Address = value; }
    }

    public string X25Facilities
    {
      get	{	return _X25Facilities; }
      set { _X25Facilities = value; }
    }

    public string X25UserData
    {
      get { return _X25UserData; }
      set { _X25UserData = value; }
    }

    public Int32 Channels
    {
      get	{	return _Channels; }
      set	{	_Channels = value; }
    }

    /// <summary>
    /// Read-only for callers. The value comes only from marshalling or the struct default.
    /// </summary>
    public Int32 Reserved1
    {
      get	{	return _Reserved1; }
    }

    public Int32 Reserved2
    {
      get { return _Reserved2; }
    }

    public Int32 SubEntries
    {
      get { return _SubEntries; }
      set { _SubEntries = value;}
    }

    public Int32 DialMode
    {
      get { return _DialMode; }
      set { _DialMode = value; }
    }

    public Int32 DialExtraPercent
    {
      get { return _DialExtraPercent; }
      set	{	_DialExtraPercent = value; }
    }

    public Int32 DialExtraSampleSeconds
    {
      get { return _DialExtraSampleSeconds; }
      set	{	_DialExtraSampleSeconds = value; }
    }

    public Int32 HangupExtraPercent
    {
      get	{	return _HangupExtraPercent; }
      set	{	_HangupExtraPercent = value; }
    }

    public Int32 HangupExtraSampleSeconds
    {
      get	{	return _HangupExtraSampleSeconds; }
      set	{	_HangupExtraSampleSeconds = value;}
    }

    public Int32 IdleDisconnectSeconds
    {
      get	{	return _IdleDisconnectSeconds; }
      set	{	_IdleDisconnectSeconds = value; }
    }
  }

  /* Struct satisfies RAS_STATS v.5.01.2600.0 Aug 2001 */
  [StructLayoutAttribute(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  public struct RAS_STATS
  {
    /// <summary>
    /// Every counter is a 32-bit integer in native order. HardwareOverrunErrors and
    /// BufferOverrunErrors have no properties, but they must stay in place so that the later fields
    /// keep their offsets.
    /// </summary>
    private Int32 _Size;
    private Int32 _BytesTransmitted;
    private Int32 _BytesReceived;
    private Int32 _FramesTransmitted;
    private Int32 _FramesReceived;
    private Int32 _CrcErrors;
    private Int32 _TimeoutErrors;
    private Int32 _AlignmentErrors;
    private Int32 _HardwareOverrunErrors;
    private Int32 _FramingErrors;
    private Int32 _BufferOverrunErrors;
    private Int32 _CompressionRatioIn;
    private Int32 _CompressionRatioOut;
    private Int32 _Bps;
    private Int32 _ConnectionDuration;

    /// <summary>
    /// Unlike the other structures, Size has a public setter, so callers outside the assembly can
    /// set the byte count before passing the struct to native code.
    /// </summary>
    public Int32 Size
    {
      get	{	return _Size; }
      set	{	_Size = value; }
    }

    public Int32 BytesTransmitted
    {
      get	{	return _BytesTransmitted; }
      set	{ _BytesTransmitted = value;}
    }

    public Int32 BytesReceived
    {
      get { return _BytesReceived; }
      set	{	_BytesReceived = value; }
    }

    public Int32 FramesTransmitted
    {
      get { return _FramesTransmitted; }
      set	{	_FramesTransmitted = value; }
    }

    public Int32 FramesReceived
    {
      get	{	return _FramesReceived; }
      set	{	_FramesReceived = value; }
    }

    public Int32 CrcErrors
    {
      get	{	return _CrcErrors; }
      set { _CrcErrors = value; }
    }

    public Int32 TimeoutErrors
    {
      get	{	return _TimeoutErrors; }
      set	{	_TimeoutErrors = value; }
    }

    public Int32 AlignmentErrors
    {
      get	{	return _AlignmentErrors; }
      set	{ _AlignmentErrors = value; }
    }

    public Int32 FramingErrors
    {
      get	{ return _FramingErrors; }
      set	{	_FramingErrors = value; }
    }

    public Int32 CompressionRatioIn
    {
      get	{	return _CompressionRatioIn; }
      set	{	_CompressionRatioIn = value;}
    }

    public Int32 CompressionRatioOut
    {
      get	{	return _CompressionRatioOut; }
      set { _CompressionRatioOut = value; }
    }

    public Int32 Bps
    {
      get	{	return _Bps; }
      set	{	_Bps = value; }
    }

    public Int32 ConnectionDuration
    {
      get	{	return _ConnectionDuration; }
      set	{	_ConnectionDuration = value; }
    }
  }

  /// <summary>
  /// Converts token to RasDeviceType (For use in CEB)
  /// </summary>
  internal class RasDeviceTypeConverter
  {
    /// <summary>
    /// Trims and lowercases the token before matching, so "Modem", " modem " and "MODEM" all map to
    /// Modem. Matching is exact after that, so "frame relay" with a space does not match
    /// "framerelay". A null token throws from Trim.
    /// </summary>
    internal static RasDeviceType FromString(string typeString)
    {
      switch(typeString.Trim().ToLower())
      {
        case "modem":
          return RasDeviceType.Modem;
        case "isdn":
          return RasDeviceType.Isdn;
        case "x25":
          return RasDeviceType.X25;
        case "vpn":
          return RasDeviceType.Vpn;
        case "pad":
          return RasDeviceType.Pad;
        case "generic":
          return RasDeviceType.Generic;
        case "serial":
          return RasDeviceType.Serial;
        case "framerelay":
          return RasDeviceType.FrameRelay;
        case "atm":
          return RasDeviceType.Atm;
        case "sonet":
          return RasDeviceType.Sonet;
        case "sw56":
          return RasDeviceType.SW56;
        case "irda":
          return RasDeviceType.Irda;
        case "parallel":
          return RasDeviceType.Parallel;
        case "pppoe":
          return RasDeviceType.PPPoE;
      }
      // Thrown for any token not listed above, including the empty string, rather than falling
      // back to a default type. Callers such as RASENTRY.DeviceType let the exception propagate.
      throw new InvalidCastException();
    }
  }
}
