using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace DraraTix.TransPort.Design
{
	#region DataPacketEditor
	/// <summary>
	/// The "..." of a port's DataPacket and of DataMatchPacket.Packets: runs the PacketWizard on a
	/// new packet and, on Finish, adds that packet to the collection. The collection is changed in
	/// place, so the value edited comes back as it went in.
	/// </summary>
	public class DataPacketEditor : UITypeEditor
	{
		#region GetEditStyle
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			if ((null != context) && (null != context.Instance))
			{
				return UITypeEditorEditStyle.Modal;
			}
			return base.GetEditStyle(context);
		}
		#endregion

		#region EditValue
		/// <summary>
		/// The wizard starts with the next free packet name. The packet it fills is owned by no
		/// collection, so it is added through Add(name, expression, enabled), which compiles the
		/// expression when the packet is enabled.
		/// </summary>
		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			DataMatchPacket.DataPacketCollection packets = value as DataMatchPacket.DataPacketCollection;
			if (value is DataMatchPacket)
			{
				packets = ((DataMatchPacket)value).Packets;
			}
			if ((null == packets) || (null == provider))
			{
				return value;
			}

			IWindowsFormsEditorService service = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
			if (null == service)
			{
				return value;
			}

			DataMatchPacket.Packet packet = new DataMatchPacket.Packet();
			packet.Name = packets.NextPacketName();
			using (PacketWizard wizard = new PacketWizard(packet))
			{
				if (DialogResult.OK == service.ShowDialog(wizard))
				{
					// The grid does not report a change when the same object comes back, so the
					// editor reports it itself.
					if (null != context)
					{
						context.OnComponentChanging();
					}
					packets.Add(wizard.Packet.Name, wizard.Packet.Expression, wizard.Packet.Enabled);
					if (null != context)
					{
						context.OnComponentChanged();
					}
				}
			}
			return value;
		}
		#endregion
	}
	#endregion
}
