namespace DraraTix.TransPort
{
	/// <summary>
	/// Represents the current transfer status.
	/// </summary>
	public enum TransferState
	{
		/// <summary>
		/// Transfer status is unknown
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// No transfer in progress.
		/// </summary>
		NotTransferring = 1,

		/// <summary>
		/// Local host is waiting for a handshake from the remote host.
		/// </summary>
		WaitingForHandshake = 2,

		/// <summary>
		/// Local host is sending a handshake to the remote host.
		/// </summary>
		SendingHandshake = 3,

		/// <summary>
		/// Local host is waiting for the number of files from the remote host.
		/// </summary>
		GettingFileInformation = 4,

		/// <summary>
		/// Local host is transmitting the number of files to the remote host.
		/// </summary>
		SendingFileInformation = 5,

		/// <summary>
		/// Local host is transmitting data.
		/// </summary>
		SendingData = 6,

		/// <summary>
		/// Local host is receiving data.
		/// </summary>
		ReceivingData = 7,

		/// <summary>
		/// Local host is cleaning up after transfer.
		/// </summary>
		CleaningUp = 8,

		/// <summary>
		/// Local host is canceling transfer.
		/// </summary>
		Cancelling = 9
	}
}
