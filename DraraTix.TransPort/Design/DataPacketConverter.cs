using System;
using System.ComponentModel;

namespace DraraTix.TransPort.Design
{
	#region DataPacketConverter
	/// <summary>
	/// Shows a port's DataPacket (a DataMatchPacket) as an expandable entry in the property grid:
	/// its BufferSize and its Packets, to which DataPacketEditor adds.
	/// </summary>
	public class DataPacketConverter : ExpandableObjectConverter
	{
	}
	#endregion
}
