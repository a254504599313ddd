using System;
using com.alrilix.tokenlib.authentication.hotp;
using com.alrilix.tokenlib.utils;
using com.alrilix.tokenlib.utils.codecs;

namespace com.alrilix.tokenlib.authentication
{
	/// <summary>
	/// Makes a token's one-time password from the state its persistence policy keeps: the
	/// generator comes from the stored type and hash algorithm, the code is written over the
	/// stored whitelist and length, and the advanced counter is written back.
	/// </summary>
	public class OTPAuthenticationGenerator
	{
		public class Response
		{
			public string password;
			public DateTime? validityBegin;
			public DateTime? validityEnd;
		}

		private readonly TokenStatePersistencePolicy policy;
		private IOTPGenerator generator;

		public OTPAuthenticationGenerator(TokenStatePersistencePolicy policy)
		{
			this.policy = policy;
		}

		public virtual Response getAutoOTP()
		{
			TokenStatePersistencePolicy.CounterWithValidity counter = prepare();
			return respond(generator.getAutoOTP(), counter);
		}

		/// <summary>
		/// The challenge is the fields typed by the user, joined in their order.
		/// </summary>
		public virtual Response getResponseOTP(string[] fields)
		{
			if (fields == null || fields.Length == 0)
			{
				throw new InvalidChallengeException("No challenge given");
			}
			foreach (string field in fields)
			{
				if (string.IsNullOrEmpty(field))
				{
					throw new InvalidChallengeException("Empty challenge field");
				}
			}
			TokenStatePersistencePolicy.CounterWithValidity counter = prepare();
			return respond(generator.getResponse(Util.stringToBytes(string.Join("", fields))), counter);
		}

		public virtual void destroyData()
		{
			if (generator != null)
			{
				generator.destroyData();
			}
		}

		private TokenStatePersistencePolicy.CounterWithValidity prepare()
		{
			generator = OTPGeneratorFactory.create(policy.getAlgorithmType(), policy.getHashAlgorithm());
			TokenStatePersistencePolicy.CounterWithValidity counter = policy.getCounter();
			generator.setKeyAndCounter(counter.counter, policy.getSharedSecret());
			return counter;
		}

		private Response respond(long otp, TokenStatePersistencePolicy.CounterWithValidity counter)
		{
			policy.setCounter(generator.getCounter());
			return new Response
			{
				password = StringEncoder.encodeFromAlphabet(otp, policy.getWhitelist(), policy.getOTPLength()),
				validityBegin = counter.validityBegin,
				validityEnd = counter.validityEnd
			};
		}
	}
}
