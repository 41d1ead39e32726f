namespace DraraTix.TransPort
{
	/// <summary>
	/// Represents the method that will handle the <see cref="WindowsApplication.Tcp.WriteDataFilter"/>, <see cref="WindowsApplication.Modem.WriteDataFilter"/> and <see cref="WindowsApplication.BatchProtocol.WriteDataFilter"/> events.
	/// </summary>
	/// <value>The method that will handle the WriteDataFilter event.</value>
	public delegate void WriteDataFilterEventHandler(object sender, WriteDataFilterEventArgs e);
}
