using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// The members shared by the ports (ComPort, WinsockPort) that the protocols, the terminal,
	/// the status lights and WaitFor work through.
	/// </summary>
	public interface IPort : ILoggable
	{
		#region properties
		/// <summary>
		/// Opens or closes the port; true while it is open.
		/// </summary>
		bool Open { get; set; }

		/// <summary>
		/// The port's timers.
		/// </summary>
		TimerCollection Timers { get; }

		/// <summary>
		/// The data packets matched against received data.
		/// </summary>
		DataMatchPacket DataPacket { get; }
		#endregion

		#region methods
		PutNotifyResult Put(byte data);
		PutNotifyResult Put(char data);
		PutNotifyResult Put(string data);
		PutNotifyResult Put(byte[] data);
		PutNotifyResult Put(byte[] data, int offset, int count);

		/// <summary>
		/// Raises DataPacketMatch.
		/// </summary>
		void DoDataPacketMatch(DataMatchEventArgs e);

		/// <summary>
		/// Raises TimerExpired.
		/// </summary>
		void DoTimerExpired(TimerExpiredEventArgs e);
		#endregion

		#region events
		event DataAvailEventHandler DataAvail;
		event DataSendingEventHandler DataSending;
		event OutputBufferEmptyEventHandler OutputBufferEmpty;
		event PortOpenCloseEventHandler PortOpenClose;
		event PortClosingEventHandler PortClosing;
		event DataMatchEventHandler DataPacketMatch;
		event TimerExpiredEventHandler TimerExpired;
		event ReadDataFilterEventHandler ReadDataFilter;
		event WriteDataFilterEventHandler WriteDataFilter;
		#endregion
	}
}
