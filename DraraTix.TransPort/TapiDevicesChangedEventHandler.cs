using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Represents the method that will handle the <see cref="TapiSession.DevicesChanged"/> event.
	/// </summary>
	public delegate void TapiDevicesChangedEventHandler(object sender, EventArgs e);
}
