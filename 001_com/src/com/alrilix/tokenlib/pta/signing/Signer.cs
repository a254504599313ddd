/*
 * Answers a challenge for a token by signing it with the token's stored private key under a
 * per-token counter and returning a JSON reply. sign reads the last counter from SecureStorage,
 * increments it, signs the challenge text followed by that counter, takes challengeId out of the
 * challenge, builds the reply and only then writes the new counter back. If any step fails the
 * counter is not stored, so the next call reuses the same value. Storage, crypto and JSON parsing
 * errors are rethrown as SignerException; other exceptions pass through unchanged.
 */
using System;
using System.Collections.Generic;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokenlib.utils;
using com.alrilix.port;
using com.alrilix.tokenlib.commands.json;
using com.alrilix.tokenlib.utils.codecs;

namespace com.alrilix.tokenlib.pta.signing {
    public class Signer {
        private SecureStorage storage;

        public Signer(SecureStorage storage) {
            this.storage = storage;
        }

        public virtual string sign(string challengeJson, string tokenId) {
            try {
                // 1. Load the PTA specific counter from the storage
                long counter = storage.getPtaLastCounter(tokenId);
                // 2. Increment the counter
                counter++;
                // 3. Generate the signature
                string signatureBase64 = generateSignature(tokenId, challengeJson, counter);
                // 4. Generate the response message JSON
                string challengeId = getChallengeIdFromChallenge(challengeJson);
                // The challenge is parsed only after signing, so a challenge without challengeId
                // still loads and destroys the key but leaves the counter unchanged.
                string ret = buildResponseJson(challengeId, counter, signatureBase64);
                // 5. Store the counter
                storage.setPtaLastCounter(tokenId, counter);
                return ret;
            } catch (StorageException e) {
                // Keeps the original message and exception as cause so callers only need to handle
                // SignerException for these three failure kinds.
                throw new SignerException(e.getMessage(), e);
            } catch (com.alrilix.port.CryptoException e) {
                throw new SignerException(e.getMessage(), e);
            } catch (JSONParseException e) {
                throw new SignerException(e.getMessage(), e);
            }
        }

        private string getChallengeIdFromChallenge(string challengeJson) {
            // Takes the first element the parser returns and expects it to be a JSON object.
            Dictionary<Object, Object> jsonObject = (Dictionary<Object, Object>)(new JSONParser()).parse(challengeJson)[0];

            string challengeId = jsonObject.ContainsKey("challengeId")
                                 ? (string)jsonObject["challengeId"]
                                 : null;
            // A missing key and an explicit null value both end here and are reported as a parse
            // failure.
            if (challengeId == null) {
                throw new JSONParseException("challengeId not found");
            }
            return challengeId;
        }

        private string generateSignature(string tokenId, string challengeJson, long counter) {
            // 1. Encode the challenge and the counter
            byte[] challengeBytes = Util.stringToBytesForceUTF8(challengeJson + counter);
			
            // 2. Load the secure private key from the storage
            SecureBuffer privateKey = storage.getPtaPrivateKey(tokenId);
            // 3. Obtain the signature with the private key
            // 4. Encode the signature in Base64
            byte[] signature = null;
			try {
				signature = Platform.getPort().getCryptoProvider().signChallenge(privateKey.lookAtData(),
																					challengeBytes);
			} finally {
                // The key buffer is destroyed even when signing throws, so its contents do not
                // remain in memory.
                privateKey.destroyData();
			}


            return Util.bytesToString(Base64.encode(signature));
        }

        private string buildResponseJson(string challengeIdEncoded,
                                         long counter, string signatureBase64) {
            JSONBuilder jsonBuilder = new JSONBuilder();
            // Writes the reply object with keys in the order challengeId, counter, signature.
            jsonBuilder.beginObject();
            jsonBuilder.writeKey("challengeId");
            jsonBuilder.writeStringValue(challengeIdEncoded);
            jsonBuilder.writeKey("counter");
            jsonBuilder.writeLongValue(counter);
            jsonBuilder.writeKey("signature");
            jsonBuilder.writeStringValue(signatureBase64);
            jsonBuilder.endObject();
            return jsonBuilder.ToString();
        }
    }

    /// <summary>
    /// Failure of a signing request, wrapping the lower-level exception as its cause.
    /// </summary>
    public class SignerException : AlrilixTokenException {
        public SignerException(string message, Exception cause) : base(message, cause) { }
    }
}
