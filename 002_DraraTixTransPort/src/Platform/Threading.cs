/*
 * Provides a static SetupThread hook whose body makes no change to the thread.
 */
using System.Threading;
using DraraTix.TransPort;

namespace DraraTix.TransPort.Platform
{
	internal class Threading
	{
		private Threading()
		{
		}

		internal static void SetupThread(Thread thread, string name)
		{
		}
	}
}
