using System;
using DraraTix.TransPort.Structs;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Information about a line call.
	/// </summary>
	public class CallInfo
	{
		private LINECALLINFO _lineCallInfo;

		internal CallInfo(LINECALLINFO lineCallInfo)
		{
			_lineCallInfo = lineCallInfo;
		}

		/// <summary>
		/// Same offset mapping as in DeviceCapabilities: bufferShrink is the size of the fixed
		/// fields ahead of Data, and every offset is rebased by it. Example: SizeOf 400 with a
		/// 300-byte Data gives 100, so CallerIDOffset 180 reads Data[80].
		/// </summary>
		private string ExtractString(int offset, int length)
		{
			int bufferShrink = System.Runtime.InteropServices.Marshal.SizeOf(typeof(LINECALLINFO)) - _lineCallInfo.Data.Length;
			// An empty string is returned when there is no string (length 0 or negative) or when
			// Data is larger than the struct.
			if (bufferShrink < 0 || length < 1)
			{
				return string.Empty;
			}
			byte[] stringChars = new byte[length];
			// Offset and length come straight from TAPI with no bounds check, so a pair past the
			// end of Data makes Array.Copy throw.
			Array.Copy(_lineCallInfo.Data, offset - bufferShrink, stringChars, 0, length);
			// Each byte becomes one char as ASCII, so multibyte or Unicode provider strings come
			// back garbled.
			string retVal = System.Text.Encoding.ASCII.GetString(stringChars, 0, length);
			// Trailing NULs are dropped, so a size that counts the terminator still yields the
			// bare text.
			while(retVal.Length > 0 && retVal[retVal.Length-1] == 0)
			{
				retVal = retVal.Remove(retVal.Length-1, 1);
			}
			return retVal;
		}

		/// <summary>
		/// Media types supported by the call.
		/// </summary>
		public LineBearerModes BearerModes
		{
			get
			{
				return (LineBearerModes)_lineCallInfo.BearerMode;
			}
		}

		/// <summary>
		/// Data rate of the call.
		/// </summary>
		public int Rate
		{
			get
			{
				return _lineCallInfo.Rate;
			}
		}

		/// <summary>
		/// Current media mode of the call.
		/// </summary>
		public LineMediaModes MediaMode
		{
			get
			{
				return (LineMediaModes)_lineCallInfo.MediaMode;
			}
		}

		/// <summary>
		/// Call ID.
		/// </summary>
		public int CallId
		{
			get
			{
				return _lineCallInfo.CallID;
			}
		}

		/// <summary>
		/// Service provider-assigned ID that identifies the call that is being redirected, parked, or conferenced.
		/// </summary>
		public int RelatedCallId
		{
			get
			{
				return _lineCallInfo.RelatedCallID;
			}
		}

		/// <summary>
		/// Call parameters enabled for the call.
		/// </summary>
		public LineCallParameterFlags CallParameterFlags
		{
			get
			{
				return (LineCallParameterFlags)_lineCallInfo.CallParamFlags;
			}
		}

		/// <summary>
		/// Call states monitored by the application.
		/// </summary>
		public LineCallState CallStates
		{
			get
			{
				return (LineCallState)_lineCallInfo.CallStates;
			}
		}

		/// <summary>
		/// Address domains on which currently enabled digit monitoring is being performed.
		/// </summary>
		public LineDigitModes MonitorDigitsModes
		{
			get
			{
				return (LineDigitModes)_lineCallInfo.MonitorDigitModes;
			}
		}

		/// <summary>
		/// Media modes currently being monitored.
		/// </summary>
		public LineMediaModes MonitorMediaModes
		{
			get
			{
				return (LineMediaModes)_lineCallInfo.MonitorMediaModes;
			}
		}

		/// <summary>
		/// Parameters for call dialing.
		/// </summary>
		public LineDialParameters DialParameters
		{
			get
			{
				// A new public copy is built on each read, so changing it does not affect the
				// stored call info.
				return new LineDialParameters(_lineCallInfo.DialParams);
			}
		}

		/// <summary>
		/// Origin of the call, outbound or inbound.
		/// </summary>
		public LineCallOrigin CallOrigin
		{
			get
			{
				return (LineCallOrigin)_lineCallInfo.Origin;
			}
		}

		/// <summary>
		/// The reason reported for the call.
		/// </summary>
		public LineCallReasons CallReason
		{
			get
			{
				return (LineCallReasons)_lineCallInfo.Reason;
			}
		}

		/// <summary>
		/// Assigned identification for a call completion service.
		/// </summary>
		public int CompletionId
		{
			get
			{
				return _lineCallInfo.CompletionID;
			}
		}

		/// <summary>
		/// Number of times this call has been configured with the call handling function LINECALLPRIVILEGE_OWNER.
		/// </summary>
		public int NumberOfOwners
		{
			get
			{
				return _lineCallInfo.NumOwners;
			}
		}

		/// <summary>
		/// Number of times the call has enabled media mode monitoring.
		/// </summary>
		public int NumberOfMonitors
		{
			get
			{
				return _lineCallInfo.NumMonitors;
			}
		}

		/// <summary>
		/// Country code for the calling party's telephone number.
		/// </summary>
		public int CountryCode
		{
			get
			{
				return _lineCallInfo.CountryCode;
			}
		}

		/// <summary>
		/// Trunk on which the call terminates.
		/// </summary>
		public int Trunk
		{
			get
			{
				return _lineCallInfo.Trunk;
			}
		}

		/// <summary>
		/// Indicates how the caller's phone number association should be interpreted.
		/// </summary>
		public LineCallPartyId CallerIdFlags
		{
			get
			{
				return (LineCallPartyId)_lineCallInfo.CallerIDFlags;
			}
		}

		/// <summary>
		/// Phone number of the caller.
		/// </summary>
		public string CallerIdNumber
		{
			get
			{
				return ExtractString(_lineCallInfo.CallerIDOffset, _lineCallInfo.CallerIDSize);
			}
		}

		/// <summary>
		/// Name of the calling party associated with the call.
		/// </summary>
		public string CallerIdName
		{
			get
			{
				return ExtractString(_lineCallInfo.CallerIDNameOffset, _lineCallInfo.CallerIDNameSize);
			}
		}

		/// <summary>
		/// Indicates how the called party phone number association should be interpreted.
		/// </summary>
		public LineCallPartyId CalledIdFlags
		{
			get
			{
				return (LineCallPartyId)_lineCallInfo.CalledIDFlags;
			}
		}
		
		/// <summary>
		/// Phone number of the called party.
		/// </summary>
		/// <remarks>It is recommended that CalledPartyNumber be used instead; CalledPartyId behaves oddly on Win9x/ME/CE.</remarks>
		public string CalledIdNumber
		{
			get
			{
				return ExtractString(_lineCallInfo.CalledIDOffset, _lineCallInfo.CalledIDSize);
			}
		}

		/// <summary>
		/// Name of the called party associated with the call.
		/// </summary>
		public string CalledIdName
		{
			get
			{
				return ExtractString(_lineCallInfo.CalledIDNameOffset, _lineCallInfo.CalledIDNameSize);
			}
		}

		/// <summary>
		/// Indicates how the connected-to phone number association should be interpreted.
		/// </summary>
		public LineCallPartyId ConnectedFlags
		{
			get
			{
				return (LineCallPartyId)_lineCallInfo.ConnectedIDFlags;
			}
		}

		/// <summary>
		/// Phone number of the connected party.
		/// </summary>
		public string ConnectedIdNumber
		{
			get
			{
				return ExtractString(_lineCallInfo.ConnectedIDOffset, _lineCallInfo.ConnectedIDSize);
			}
		}

		/// <summary>
		/// Name (number) of the connected party associated with the call.
		/// </summary>
		public string ConnectedIdName
		{
			get
			{
				return ExtractString(_lineCallInfo.ConnectedIDNameOffset, _lineCallInfo.ConnectedIDNameSize);
			}
		}

		/// <summary>
		/// Indicates how the redirection phone number association should be interpreted.
		/// </summary>
		public LineCallPartyId RedirectionIdFlags
		{
			get
			{
				return (LineCallPartyId)_lineCallInfo.RedirectionIDFlags;
			}
		}

		/// <summary>
		/// Phone number of the party to whom the call was redirected by the switching system.
		/// </summary>
		public string RedirectionIdNumber
		{
			get
			{
				return ExtractString(_lineCallInfo.RedirectionIDOffset, _lineCallInfo.RedirectionIDSize);
			}
		}

		/// <summary>
		/// Name of the party to whom the call was redirected by the switching system.
		/// </summary>
		public string RedirectionIdName
		{
			get
			{
				return ExtractString(_lineCallInfo.RedirectionIDNameOffset, _lineCallInfo.RedirectionIDNameSize);
			}
		}

		/// <summary>
		/// Indicates how the redirecting phone number association should be interpreted.
		/// </summary>
		public LineCallPartyId RedirectingIdFlags
		{
			get
			{
				return (LineCallPartyId)_lineCallInfo.RedirectingIDFlags;
			}
		}

		/// <summary>
		/// Phone number of the switching entity where a call was redirected by the called party.
		/// </summary>
		public string RedirectingIdNumber
		{
			get
			{
				return ExtractString(_lineCallInfo.RedirectingIDOffset, _lineCallInfo.RedirectingIDSize);
			}
		}

		/// <summary>
		/// Name of the switching entity where a call was redirected by the called party (device name).
		/// </summary>
		public string RedirectingIdName
		{
			get
			{
				return ExtractString(_lineCallInfo.RedirectingIDNameOffset, _lineCallInfo.RedirectingIDNameSize);
			}
		}

		/// <summary>
		/// Text string that identifies a specific application name.
		/// </summary>
		public string ApplicationName
		{
			get
			{
				return ExtractString(_lineCallInfo.AppNameOffset, _lineCallInfo.AppNameSize);
			}
		}

		/// <summary>
		/// Displayable form of the address.
		/// </summary>
		public string DisplayableAddress
		{
			get
			{
				return ExtractString(_lineCallInfo.DisplayableAddressOffset, _lineCallInfo.DisplayableAddressSize);
			}
		}

		/// <summary>
		/// The called party of a call at a remote service provider site.
		/// </summary>
		public string CalledParty
		{
			get
			{
				return ExtractString(_lineCallInfo.CalledPartyOffset, _lineCallInfo.CalledPartySize);
			}
		}

		/// <summary>
		/// Comment associated with a call.
		/// </summary>
		public string Comment
		{
			get
			{
				return ExtractString(_lineCallInfo.CommentOffset, _lineCallInfo.CommentSize);
			}
		}

		/// <summary>
		/// User-user information sent to the call by remote party during call setup or during the call.
		/// </summary>
		public string UserUserInfo
		{
			get
			{
				return ExtractString(_lineCallInfo.UserUserInfoOffset, _lineCallInfo.UserUserInfoSize);
			}
		}
	}
}
