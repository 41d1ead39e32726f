/*
 * Declares the XModem, YModem or ZModem engine that Protocol drives over an IPort. Port, Filename,
 * the timeouts and MaxErrors are set before Transmit or Receive starts a transfer. Each engine
 * reports its outcome through its events, and InProgress tells whether a transfer is running.
 */
using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// A file transfer protocol engine (XModem, YModem, ZModem) that Protocol drives over a port.
	/// </summary>
	public interface IFileTransferProtocol
	{
		#region properties
		IPort Port { get; set; }
		int CommTimeout { get; set; }
		int HandshakeTimeout { get; set; }
		string Filename { get; set; }
		int MaxErrors { get; set; }
		bool InProgress { get; }
		#endregion

		#region methods
		bool Transmit();
		bool Receive();
		void Cancel();
		void Abort();
		#endregion

		#region events
		event ProgressEventHandler Progress;
		event ErrorEventHandler Error;
		event CompleteEventHandler Complete;
		event AllowFileDownloadEventHandler AllowFileDownload;
		event GetFilenameToDownloadEventHandler GetFilenameToDownload;
		event FileDownloadedEventHandler FileDownloaded;
		event TransmitNextFileEventHandler TransmitNextFile;
		event NoFilesEventHandler NoFiles;
		#endregion
	}
}
