/*
 * A lock-guarded, in-memory queue of at most 20 signatures awaiting upload.
 * prepareDataToSendToProvisioning copies the current entries, and markDataSentToProvisioning
 * removes those copies by value, so signatures added between the two calls survive.
 */
using System;
using System.Collections.Generic;

namespace com.alrilix.tokenlib.pta
{

	public class TemporaryData
	{
		private static readonly long SIGNATURES_LIMIT = 20;


		private List<Object> signatures = new List<Object>();

		public virtual void addSignature(Signature signature)
		{
			lock (this)
			{
				// With 20 queued, adding a 21st first removes the oldest at index 0.
				if (signatures.Count >= SIGNATURES_LIMIT)
				{
					signatures.RemoveAt(0);
				}

				signatures.Add(signature);
			}
		}

		public virtual TemporaryDataToSend prepareDataToSendToProvisioning()
		{
			lock (this)
			{
                TemporaryDataToSend result = new TemporaryDataToSend();

				result.signatures.Capacity = signatures.Count;

				for (int i = 0; i < signatures.Count; i++)
				{
					result.signatures.Add(signatures[i]);
					// Set only inside the loop, so an empty queue leaves it false.
					result.needsSignaturesSending = true;
				}

				return result;
			}
		}

		public virtual void markDataSentToProvisioning(TemporaryDataToSend data)
		{
			lock (this)
			{
				for (int i = 0; i < data.signatures.Count; i++)
				{
					Signature signature = (Signature) data.signatures[i];

					// Remove drops the first equal entry, so a repeated signature loses one copy
					// per snapshot entry.
					signatures.Remove(signature);
				}
			}
		}

		public virtual int getSignaturesCount()
		{
			lock (this)
			{
				return signatures.Count;
			}
		}
	}

}
