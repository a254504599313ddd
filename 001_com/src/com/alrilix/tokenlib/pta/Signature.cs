/*
 * Holds a token id and a signature string, with value equality. TemporaryData relies on that
 * equality when List.Remove drops entries that were sent. Equals requires the same runtime type,
 * and both it and GetHashCode read both fields, so neither may be null.
 */
using System;

namespace com.alrilix.tokenlib.pta
{

	public class Signature
	{
		private string tokenId;

		private string signature;

		public Signature(string tokenId, string signature)
		{
			this.tokenId = tokenId;
			this.signature = signature;
		}

		public virtual string getTokenId()
		{
			return tokenId;
		}

		public virtual string getSignature()
		{
			return signature;
		}

		public override bool Equals(object o)
		{
			if (this == o)
			{
				return true;
			}
			if (o == null || GetType() != o.GetType())
			{
				return false;
			}

			Signature other = (Signature) o;

            if (!tokenId.Equals(other.tokenId))
            {
                return false;
            }

            return signature.Equals(other.signature);
		}

		public override int GetHashCode()
		{
			int result = tokenId.GetHashCode();
			result = 31 * result + signature.GetHashCode();
			return result;
		}
	}

}
