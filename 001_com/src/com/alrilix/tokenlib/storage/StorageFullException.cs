using System;

using com.alrilix.tokenlib.config;

namespace com.alrilix.tokenlib.storage
{
	/*
	 * Exception with more information at the level of the storage provider and the
	 * secure storage wrapper. Of interest is the ability to translate the exception
	 * message (into the language of the application) when displayed to the user.
	 */
	public class StorageFullException : StorageProviderException
	{
		public StorageFullException()
			: base(Translation.t("ERROR_STORAGE_FULL"))
		{
		}
	}
}
