using System;

namespace DraraTix.TransPort
{
	/// <summary>
	/// What a ZModem receiver does with a file that may already exist (ZF1 of ZFILE).
	/// </summary>
	public enum FileManagementOptions
	{
		None,
		CreateOrTransferIfNewerOrLonger,
		CreateOrTransferIfCrcsDifferent,
		CreateOrAppend,
		CreateOrOverwrite,
		CreateOrTransferIfNewer,
		CreateOrTransferDiffDatesOrLengths,
		Create,
		CreateOrUseNewName,
		DestFileMustExist,
		FileMustExistTransferNewerOrLonger,
		FileMustExistTransferIfCrcsDifferent,
		FileMustExistAppend,
		FileMustExistTransferIfNewer,
		FileMustExistTransferDiffDatesOrLengths,
		FileMustExistUseNewName
	}
}
