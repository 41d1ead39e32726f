using System.Threading;

namespace DraraTix.TransPort.Platform
{
	/// <summary>
	/// Helpers for setting up worker threads
	/// </summary>
	internal class Threading
	{
		private Threading(){}

		#region threading interface
		/// <summary>
		/// Background threads do not keep the process alive when the foreground threads end.
		/// </summary>
		internal static void SetupThread(Thread thread, string name )
		{
			thread.IsBackground = true;
			thread.Name = name;
		}
		#endregion
	}
}
