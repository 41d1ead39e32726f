/*
 * Declares the delegate types of the library's events, each taking the raising object as sender
 * and an argument object. The first group types the port events that IPort declares for ComPort
 * and WinsockPort. The second group covers server, modem, protocol and terminal events, several of
 * which IFileTransferProtocol declares. A delegate whose argument is plain System.EventArgs passes
 * no data, so its handler learns only that the event happened and who raised it.
 */
using System;

namespace DraraTix.TransPort
{
	#region Port Event Declarations 
	#region DataAvail
		public delegate void DataAvailEventHandler(object sender, DataAvailEventArgs e);
	#endregion // DataAvail

	#region DataSending
		/// <summary>
		/// DataSending takes plain System.EventArgs, so its handler gets nothing beyond the sender;
		/// OutputBufferEmpty and PortClosing below work the same way.
		/// </summary>
		public delegate void DataSendingEventHandler(object sender, System.EventArgs e);
	#endregion // DataSending

	#region OutputBufferEmpty
		public delegate void OutputBufferEmptyEventHandler(object sender, System.EventArgs e);
	#endregion

	#region PortOpenClose
		public delegate void PortOpenCloseEventHandler(object sender, PortOpenCloseEventArgs e);
	#endregion

	#region PortClosing
		public delegate void PortClosingEventHandler(object sender, System.EventArgs e);
	#endregion

	#region DataMatch
		/// <summary>
		/// DataMatchEventHandler is the type of IPort.DataPacketMatch, which
		/// IPort.DoDataPacketMatch raises with the DataMatchEventArgs it is handed.
		/// </summary>
		public delegate void DataMatchEventHandler(object sender, DataMatchEventArgs e);
	#endregion

	#region ClientAccept
		public delegate void ClientAcceptEventHandler(object sender, ClientAcceptEventArgs e);
	#endregion

	#region CaptureStreamError
		public delegate void CaptureStreamErrorEventHandler(object sender, CaptureStreamErrorEventArgs e);
	#endregion

	#region PortException
		public delegate void PortExceptionEventHandler(object sender, PortExceptionEventArgs e);
	#endregion
	#endregion

	#region Server, modem, protocol and terminal events
		public delegate void ClientAcceptedEventHandler(object sender, ClientAcceptedEventArgs e);
		public delegate void ClientDisconnectedEventHandler(object sender, ClientDisconnectedEventArgs e);
		public delegate void ConnectionLimitReachedEventHandler(object sender, System.EventArgs e);
		public delegate void LineErrorEventHandler(object sender, LineErrorEventArgs e);
		public delegate void ModemStatusEventHandler(object sender, ModemStatusEventArgs e);
		public delegate void ConnectedEventHandler(object sender, System.EventArgs e);
		public delegate void DisconnectedEventHandler(object sender, DisconnectedEventArgs e);
		public delegate void CallStateChangedEventHandler(object sender, CallStateChangedEventArgs e);
		public delegate void CallInfoChangedEventHandler(object sender, CallInfoChangedEventArgs e);
		public delegate void CallerIdReceivedEventHandler(object sender, CallerIdReceivedEventArgs e);
		public delegate void GetSelectedDeviceEventHandler(object sender, System.EventArgs e);
		/// <summary>
		/// Progress, Complete, Error, GetFilenameToDownload, AllowFileDownload, FileDownloaded and
		/// NoFiles are the handler types of the IFileTransferProtocol events of the same names.
		/// </summary>
		public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);
		public delegate void CompleteEventHandler(object sender, CompleteEventArgs e);
		public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
		public delegate void GetFilenameToDownloadEventHandler(object sender, GetFilenameToDownloadEventArgs e);
		public delegate void AllowFileDownloadEventHandler(object sender, AllowFileDownloadEventArgs e);
		public delegate void FileDownloadedEventHandler(object sender, FileDownloadedEventArgs e);
		public delegate void NoFilesEventHandler(object sender, System.EventArgs e);
		public delegate void EmulationHookEventHandler(object sender, EmulationHookEventArgs e);
		public delegate void CursorMovedEventHandler(object sender, CursorMovedEventArgs e);
	#endregion
}
