using System.Threading;

namespace DraraTix.TransPort.Platform
{
	/// <summary>
	/// Platform hook for preparing worker threads.
	/// </summary>
	internal class Threading
	{
		/// <summary>
		/// Private constructor: only the static member is used.
		/// </summary>
		private Threading()
		{
		}

		/// <summary>
		/// Prepares a worker thread before it starts. Does nothing on this platform.
		/// </summary>
		/// <param name="thread">The thread to prepare.</param>
		/// <param name="name">A descriptive name for the thread.</param>
		internal static void SetupThread(Thread thread, string name)
		{
		}
	}
}
