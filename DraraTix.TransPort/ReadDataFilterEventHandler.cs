namespace DraraTix.TransPort
{
	/// <summary>
	/// Summary description for ReadDataFilterDelegates.
	/// </summary>
	/// <value>The method that will handle the ReadDataFilter event.</value>
	public delegate void ReadDataFilterEventHandler(object sender, ReadDataFilterEventArgs e);
}
