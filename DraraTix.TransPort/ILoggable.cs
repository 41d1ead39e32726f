using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Implemented by the components that keep a debug log of their own.
	/// </summary>
	public interface ILoggable
	{
		/// <summary>
		/// The name that identifies the component in its log.
		/// </summary>
		string Identity { get; }

		/// <summary>
		/// True while the component is hosted by a designer.
		/// </summary>
		bool InDesignMode { get; }

		/// <summary>
		/// The component's debug log.
		/// </summary>
		IDebugLog Log { get; }
	}
}
