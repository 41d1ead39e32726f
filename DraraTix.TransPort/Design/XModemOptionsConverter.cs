using System;
using System.ComponentModel;

namespace DraraTix.TransPort.Design
{
	#region XModemOptionsConverter
	/// <summary>
	/// Shows Protocol.XModem as an expandable entry in the property grid, so that its options
	/// are edited in place.
	/// </summary>
	public class XModemOptionsConverter : ExpandableObjectConverter
	{
	}
	#endregion
}
