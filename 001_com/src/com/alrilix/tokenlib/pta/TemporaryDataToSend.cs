/*
 * Snapshot of queued signatures from TemporaryData; needsSignaturesSending is true exactly when
 * the list holds at least one entry.
 */
using System;
using System.Collections.Generic;

namespace com.alrilix.tokenlib.pta
{
	public class TemporaryDataToSend
	{
        public bool needsSignaturesSending;
        public List<Object> signatures = new List<Object>();
	}
}
