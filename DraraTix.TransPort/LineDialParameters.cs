using DraraTix.TransPort.Structs;

namespace DraraTix.TransPort
{
	/// <summary>
	/// See Windows documentation on TAPI line dial parameters for more information.
	/// </summary>
	public struct LineDialParameters
	{
		/// <summary>
		/// Values are copied unchanged from TAPI; units follow TAPI's dial parameter definitions.
		/// </summary>
		private int _dialPause;
		private int _dialSpeed;
		private int _digitDuration;
		private int _waitForDialtone;

		/// <summary>
		/// Copies the four interop fields into an immutable public struct so callers never touch
		/// the marshalling type.
		/// </summary>
		internal LineDialParameters(DraraTix.TransPort.Structs.LineDialParameters coreParams)
		{
			_dialPause = coreParams.DialPause;
			_dialSpeed = coreParams.DialSpeed;
			_digitDuration = coreParams.DigitDuration;
			_waitForDialtone = coreParams.WaitForDialtone;
		}

		/// <summary>See Windows documentation on TAPI line dial parameters for more information.</summary>
		public int DialPause
		{
			get { return _dialPause; }
		}

		/// <summary>See Windows documentation on TAPI line dial parameters for more information.</summary>
		public int DialSpeed
		{
			get { return _dialSpeed; }
		}

		/// <summary>See Windows documentation on TAPI line dial parameters for more information.</summary>
		public int DigitDuration
		{
			get { return _digitDuration; }
		}

		/// <summary>See Windows documentation on TAPI line dial parameters for more information.</summary>
		public int WaitForDialtone
		{
			get { return _waitForDialtone; }
		}
	}
}
