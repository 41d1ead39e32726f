namespace DraraTix.TransPort
{
	/// <summary>
	/// Represents the method that will handle the <see cref="TapiSession.TimerExpired"/> event.
	/// </summary>
	/// <param name="sender">The TapiSession that sent this delegate.</param>
	/// <param name="e">Additional information about the timer event.</param>
	/// <remarks><b>TAPI 2.x only</b>
	/// 
	/// <p>This event can be useful for changing dialing parameters after a period of unsuccessfully
	/// dialing an ISP or for rechecking for outside lines after a period of time.</p></remarks>
	public delegate void TimerExpiredEventHandler(object sender, TimerExpiredEventArgs e);
}
