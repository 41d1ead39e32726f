using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Marks a terminal control (TTYTerminal) that shows a port's data.
	/// </summary>
	public interface ITerminal
	{
	}
}
