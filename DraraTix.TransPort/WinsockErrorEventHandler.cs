namespace DraraTix.TransPort
{
	/// <summary>
	/// Represents the method that will handle the WinsockError event.
	/// </summary>
	/// <seealso cref="WindowsApplication.Tcp.WinsockError"/>
	public delegate void WinsockErrorEventHandler(object sender, WinsockErrorEventArgs e);
}
