using System;
using System.ComponentModel;

namespace DraraTix.TransPort.Design
{
	#region YModemOptionsConverter
	/// <summary>
	/// Shows Protocol.YModem as an expandable entry in the property grid, so that its options
	/// are edited in place.
	/// </summary>
	public class YModemOptionsConverter : ExpandableObjectConverter
	{
	}
	#endregion
}
