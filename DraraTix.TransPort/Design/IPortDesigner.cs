using System;
using System.ComponentModel.Design;

namespace DraraTix.TransPort.Design
{
	#region IPortDesigner
	/// <summary>
	/// The component designer named by ComPort and WinsockPort. The ports need nothing beyond
	/// what ComponentDesigner gives them.
	/// </summary>
	public class IPortDesigner : ComponentDesigner
	{
	}
	#endregion
}
