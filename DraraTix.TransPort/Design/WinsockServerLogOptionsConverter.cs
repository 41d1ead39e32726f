using System;
using System.ComponentModel;

namespace DraraTix.TransPort.Design
{
	#region WinsockServerLogOptionsConverter
	/// <summary>
	/// Shows WinsockServer.LogOptions as an expandable entry in the property grid, so that
	/// its settings are edited in place.
	/// </summary>
	public class WinsockServerLogOptionsConverter : ExpandableObjectConverter
	{
	}
	#endregion
}
