using System;
using System.ComponentModel;

namespace DraraTix.TransPort.Design
{
	#region DebugLogConverter
	/// <summary>
	/// Shows the Log of a ComPort, WinsockPort or WinsockServer (an IDebugLog) as an expandable
	/// entry in the property grid, so that its settings are edited in place.
	/// </summary>
	public class DebugLogConverter : ExpandableObjectConverter
	{
	}
	#endregion
}
