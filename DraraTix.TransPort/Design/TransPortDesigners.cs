#region TTYTerminalDesigner

#endregion

#region ControlTabEditor class
namespace DraraTix.TransPort.Design {
}
#endregion
