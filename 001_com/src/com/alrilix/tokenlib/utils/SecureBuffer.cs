using System;
using System.Collections.Generic;

namespace com.alrilix.tokenlib.utils
{
	using Logger = TokenLib.Logger;
	using TestMode = com.alrilix.tokenlib.TestMode;

	/// <summary>
	/// A utility class for holding sensitive binary data.
	/// 
	/// The usage is as following:
	/// byte[] sensitiveData = new byte[maxperm];
	/// PRNG.getBytes(sensitiveData);
	/// SecureBuffer buf = SecureBuffer.startManaging(sensitiveData);
	/// // while processing, call buf.lookAtData() to get sensitive data
	/// // when done, call buf.destroyData()
	/// </summary>
	public class SecureBuffer
	{

		private byte[] data;
		private Exception throwableForStack;
		private static List<object> allBuffers;
		private static bool somethingLeaked;

		/// <summary>
		/// allBuffers is created only here, so test mode must be on before this type is first
		/// touched.
		/// </summary>
		static SecureBuffer()
		{
			if (TestMode.isTestMode())
			{
				allBuffers = new List<object>();
			}
		}

		/// <summary>
		/// The finalizer zeroes data nobody destroyed; in test mode it also flags a leak.
		/// </summary>
		~SecureBuffer()
		{
			this.destroyDataInternalLate();
		}

		/// <summary>
		/// Test whether all allocated SecureBuffers are destroyed, and if not, destroy them,
		/// and finally clean global state.
		/// 
		/// This method is used in tests, where garbage collection doesn't destroy all buffer due to a false link to a token object.
		/// </summary>
		/// <returns> whether there was a buffer not destroyed </returns>
		public static bool collect()
		{
			if (TestMode.isTestMode())
			{
				lock (allBuffers)
				{
					for (int i = 0; i < allBuffers.Count; i++)
					{
						((SecureBuffer) allBuffers[i]).destroyDataInternalLate();
					}
					// Empties the registry so buffers can be collected, and returns whether any
					// still held data.
					allBuffers.RemoveAll(o => true);
					bool result = somethingLeaked;
					somethingLeaked = false;
					return result;
				}
			}
			else
			{
				throw new Exception("collect is supported only in test mode");
			}
		}

		/// <summary>
		/// The method creates a buffer which manages the passed instance of data.
		/// </summary>
		/// <param name="data"> instance of data to be managed by the buffer </param>
		/// <returns> secure buffer </returns>
		public static SecureBuffer startManaging(byte[] data)
		{
			// Takes ownership without copying, so destroying the buffer zeroes the caller's array
			// too.
			return new SecureBuffer(data, false);
		}

		/// <summary>
		/// Copies the input, so the caller's own array stays unmanaged and is not wiped by this
		/// buffer.
		/// </summary>
		public static SecureBuffer startManagingCopy(byte[] data)
		{
			SecureBuffer buffer = new SecureBuffer();
			buffer.data = new byte[data.Length];
			Array.Copy(data, 0, buffer.data, 0, data.Length);
			return buffer;
		}

		/// <summary>
		/// Returns the instance of data managed by the buffer
		/// </summary>
		/// <returns> the instance of data managed by the buffer </returns>
		public virtual byte[] lookAtData()
		{
			return data;
		}

		/// <summary>
		/// Returns the instance of data managed by the buffer and stops managing the
		/// instance of the data.
		/// </summary>
		/// <returns> the instance of data managed by the buffer </returns>
		public virtual byte[] releaseData()
		{
			// After release the caller owns the bytes; later destroy calls and the finalizer leave
			// them untouched.
			byte[] result = data;
			data = null;
			return result;
		}

		/// <summary>
		/// Destroys the data managed by the buffer and erases all allocated memory.
		/// </summary>
		public virtual void destroyData()
		{
			destroyDataInternal();
		}

		/// <summary>
		/// Destroys the data managed by the buffer; in test mode, a buffer that still
		/// holds data at this point is reported as leaked.
		/// </summary>
		public virtual void destroyDataLate()
		{
			destroyDataInternalLate();
		}

		private void destroyDataInternalLate()
		{
			if (TestMode.isTestMode() && data != null)
			{
				lock (allBuffers)
				{
					Logger.Log("error, destroyDataInternalLate, " + throwableForStack.StackTrace);
					somethingLeaked = true;
				}
			}
			destroyDataInternal();
		}

		private void destroyDataInternal()
		{
			if (data != null)
			{
				// Zeroes in place before dropping the reference, so every holder of the array sees
				// zeros.
				for (int i = 0; i < data.Length; i++)
				{
					data[i] = 0;
				}
				data = null;
			}
		}

		private SecureBuffer(byte[] data, bool global) : this()
		{
			this.data = data;
		}

		private SecureBuffer()
		{
			// In test mode every buffer is registered, so it stays reachable until collect runs.
			if (TestMode.isTestMode())
			{
				throwableForStack = new Exception();
				lock (allBuffers)
				{
					SecureBuffer.allBuffers.Add(this);
				}
			}
		}
	}
}
