namespace DraraTix.TransPort
{
	/// <summary>
	/// Represents the method that will handle a callback operation initiated by transportn2003.
	/// </summary>
	public delegate void TapiCallbackEventHandler(object sender, TapiCallbackEventArgs e);
}
