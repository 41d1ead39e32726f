namespace DraraTix.TransPort.Structs
{
	/// <summary>
	/// Summary description for ComStatFlags.
	/// </summary>
	internal enum ComStatFlags
	{
		/// <summary>
		/// CtsHold to XOffHold each take a separate single bit.
		/// </summary>
		CtsHold = 0x1,
		DsrHold = 0x2,
		RlsdHold = 0x4,
		XOffHold = 0x8,
		XOffSent = 0x10,
		Eof = 0x20,
		Txim = 0x40
	}
}
