using System;

using com.alrilix.tokenlib.config;

namespace com.alrilix.tokenlib.storage
{
	/*
	 * Exception to indicate that the storage system is not yet ready,
	 * e.g. is locked waiting for pin entry.
	 */
	public class StorageNotReadyException : StorageException
	{
		public StorageNotReadyException()
			: base(Translation.t("ERROR_STORAGE_NOT_READY"))
		{
		}
		
		public StorageNotReadyException(string msg)
			: base(msg)
		{
		}
		
		public StorageNotReadyException(string msg, Exception cause)
			: base(msg, cause)
		{
		}
	}
}
