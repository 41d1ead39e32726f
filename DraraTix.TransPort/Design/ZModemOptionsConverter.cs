using System;
using System.ComponentModel;

namespace DraraTix.TransPort.Design
{
	#region ZModemOptionsConverter
	/// <summary>
	/// Shows Protocol.ZModem as an expandable entry in the property grid, so that its options
	/// are edited in place.
	/// </summary>
	public class ZModemOptionsConverter : ExpandableObjectConverter
	{
	}
	#endregion
}
