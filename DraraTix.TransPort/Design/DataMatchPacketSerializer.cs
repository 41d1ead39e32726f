using System;
using System.CodeDom;
using System.ComponentModel.Design.Serialization;

namespace DraraTix.TransPort.Design
{
	#region DataMatchPacketSerializer
	/// <summary>
	/// The CodeDomSerializer of DataMatchPacket, used when a port's DataPacket is serialized as
	/// content. It writes one statement per packet,
	/// <c>this.port1.DataPacket.Packets.Add("Packet1", "OK", true);</c>, and the BufferSize when
	/// it is not the default 1024. The inherited Deserialize runs those statements back.
	/// </summary>
	public class DataMatchPacketSerializer : CodeDomSerializer
	{
		#region Serialize
		/// <summary>
		/// The expression for the DataMatchPacket comes from the ExpressionContext that the
		/// property serializer pushes for the content property; without one, nothing is written.
		/// </summary>
		public override object Serialize(IDesignerSerializationManager manager, object value)
		{
			DataMatchPacket dataPacket = (DataMatchPacket)value;
			CodeStatementCollection statements = new CodeStatementCollection();

			ExpressionContext expressionContext = manager.Context[typeof(ExpressionContext)] as ExpressionContext;
			CodeExpression target = null;
			if ((null != expressionContext) && (expressionContext.PresetValue == value))
			{
				target = expressionContext.Expression;
			}
			else
			{
				target = GetExpression(manager, value);
			}
			if (null == target)
			{
				return statements;
			}

			if (dataPacket.BufferSize != 1024)
			{
				statements.Add(new CodeAssignStatement(
					new CodePropertyReferenceExpression(target, "BufferSize"),
					new CodePrimitiveExpression(dataPacket.BufferSize)));
			}

			CodeExpression packets = new CodePropertyReferenceExpression(target, "Packets");
			foreach (DataMatchPacket.Packet packet in dataPacket.Packets)
			{
				statements.Add(new CodeMethodInvokeExpression(packets, "Add",
					new CodePrimitiveExpression(packet.Name),
					new CodePrimitiveExpression(packet.Expression),
					new CodePrimitiveExpression(packet.Enabled)));
			}
			return statements;
		}
		#endregion
	}
	#endregion
}
