using System;
using System.ComponentModel;

namespace DraraTix.TransPort.Design
{
	#region HardwareFlowControlOptionsConverter
	/// <summary>
	/// Shows ComPort.HardwareFlowControl as an expandable entry in the property grid, so that
	/// each switch is edited in place. Its text is the options' own ToString.
	/// </summary>
	public class HardwareFlowControlOptionsConverter : ExpandableObjectConverter
	{
	}
	#endregion
}
