/*
 * Backs each token state hook with the SecureStorage singleton, keyed by the tokenId given to the
 * constructor. The base class adds padding, random fill and setting defaults on top of these raw
 * reads and writes, so this class keeps no state beyond the id.
 */
using System;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokenlib.utils;

namespace com.alrilix.tokenlib.authentication.hotp
{
    public class EventBasedPersistedOTP : TokenStatePersistencePolicy
    {
        public EventBasedPersistedOTP(String tokenId) : base(tokenId)
        {

        }

        /// <summary>
        /// Owns the buffer it is given: the buffer is destroyed after storing, even if storage
        /// throws, so callers must not read it afterwards.
        /// </summary>
        protected override void setRawSharedSecret(SecureBuffer sharedSecret_sink)
        {
            try
            {
                SecureStorage.getInstance().setSharedSecret(tokenId, sharedSecret_sink);
            }
            finally
            {
                sharedSecret_sink.destroyData();
            }
        }

        public override void setCounter(byte[] counter)
        {
            SecureStorage.getInstance().setCounter(tokenId, counter);
        }

        protected override SecureBuffer getRawSharedSecret()
        {
            return SecureStorage.getInstance().getSharedSecret(tokenId);
        }

        /// <summary>
        /// Only the stored counter is filled in; validityBegin and validityEnd stay null for
        /// event-based tokens.
        /// </summary>
        public override TokenStatePersistencePolicy.CounterWithValidity getCounter()
        {
            return new TokenStatePersistencePolicy.CounterWithValidity
            {
                counter = SecureStorage.getInstance().getCounter(tokenId)
            };
        }

        public override string[] getChallengeFields()
        {
            return SecureStorage.getInstance().getChallengeFields(tokenId);
        }

        /// <summary>
        /// Each lookup is scoped to this token's id, so settings for different tokens do not mix.
        /// </summary>
        protected override string getStringWithDefault(string keyName, string defaultValue)
        {
            return SecureStorage.getInstance().getStringWithDefault(tokenId, keyName, defaultValue);
        }

    }
}
