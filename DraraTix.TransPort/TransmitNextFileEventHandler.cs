namespace DraraTix.TransPort
{
	/// <summary>
	/// Represents the method that will handle the <see cref="WindowsApplication.TransmitBatchProtocol.TransmitNextFile"/> event.
	/// </summary>
	public delegate void TransmitNextFileEventHandler(object sender, TransmitNextFileEventArgs e);
}
