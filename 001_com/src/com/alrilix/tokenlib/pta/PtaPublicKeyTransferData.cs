/*
 * Packs one public key for upload: key holds the public key in Base64, and checkHash holds the
 * Base64 SHA-512 of the shared secret followed by the public key. GetJson writes only those two
 * fields; phoneId is written next to it by the caller.
 */
using System;
using com.alrilix.port;
using com.alrilix.tokenlib.commands.json;
using com.alrilix.tokenlib.utils;
using com.alrilix.tokenlib.utils.codecs;

namespace com.alrilix.tokenlib.pta
{

	public class PtaPublicKeyTransferData
	{
		
		public string key;
		
		public string checkHash;

		public string phoneId;

		public PtaPublicKeyTransferData(byte[] publicKey, byte[] sharedSecret, string phoneId)
		{
			// Secret bytes come first, then key bytes; swapping the order would change the hash.
			byte[] overallKey = new byte[sharedSecret.Length + publicKey.Length];
			Array.Copy(sharedSecret, 0, overallKey, 0, sharedSecret.Length);
			Array.Copy(publicKey, 0, overallKey, sharedSecret.Length, publicKey.Length);

			CryptoProviderInterface crypto = Platform.getPort().getCryptoProvider();

			byte[] hash = crypto.sha512(overallKey);

			checkHash = Util.bytesToString(Base64.encode(hash));

			key = Util.bytesToString(Base64.encode(publicKey));

			this.phoneId = phoneId;
		}

		public virtual string GetJson()
		{
			JSONBuilder b = new JSONBuilder();

			b.beginObject();
			
			b.writeKey("key");
			b.writeStringValue(key);
			
			b.writeKey("checkHash");
			b.writeStringValue(checkHash);
			
            b.endObject();
			
			return b.ToString();
		}
	}

}
