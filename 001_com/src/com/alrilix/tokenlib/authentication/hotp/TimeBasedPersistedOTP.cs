/*
 * Keeps the event-based storage of secret and settings but replaces the stored counter with one
 * derived from the clock and the TimeStep setting.
 */
using com.alrilix.tokenlib.utils;
using System;

namespace com.alrilix.tokenlib.authentication.hotp
{
    public class TimeBasedPersistedOTP : EventBasedPersistedOTP
    {
        public TimeBasedPersistedOTP(String tokenId) : base(tokenId)
        {
            
        }

        /// <summary>
        /// Discards the value, because getCounter below never reads a stored counter.
        /// </summary>
        public override void setCounter(byte[] counter)
        {

        }

        public override TokenStatePersistencePolicy.CounterWithValidity getCounter()
        {
            // With TimeStep 30 and 1000 seconds since the epoch, counter is 33, validityBegin 990
            // and validityEnd 1020, both turned into UTC times; a TimeStep of 0 throws
            // DivideByZeroException.
            int timeStep = getTimeStep();
            long secondsSinceEpoch = getSecondsSinceEpoch();

            long counter = (secondsSinceEpoch / timeStep);
            long validityBegin = ((secondsSinceEpoch / timeStep) * timeStep);
            long validityEnd = validityBegin + timeStep;

            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            return new TokenStatePersistencePolicy.CounterWithValidity
            {
                counter = Util.longToBytes(counter),
                validityBegin = epoch.AddSeconds(validityBegin),
                validityEnd = epoch.AddSeconds(validityEnd),
            };
        }
    }
}
