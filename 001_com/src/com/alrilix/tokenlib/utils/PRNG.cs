using System;

namespace com.alrilix.tokenlib.utils
{

	using SecureRandom = Org.BouncyCastle.Security.SecureRandom;

	public class PRNG
	{
		private static Random rng;

		public static void getBytes(byte[] data)
		{
			for (int i = 0; i < data.Length; i++)
			{
				// Keeps the low byte of each Next() value, one call per output byte.
				data[i] = (byte)(getRNG().Next() & 0xFF);
			}
		}

		/// <summary>
		/// Returns next integer on continuous interval [from, to)
		/// </summary>
		/// <param name="from">  Start of interval </param>
		/// <param name="to">  Stop of interval </param>
		/// <returns> Random integer </returns>
		public static int next(int from, int to)
		{
			// Requires to > from, because equal bounds divide by zero. Next() is non-negative, so
			// next(10, 20) yields 10 to 19.
			return Math.Abs(getRNG().Next()) % (to - from) + from;
		}

		/// <summary>
		/// Returns next random integer </summary>
		/// <returns> Random integer </returns>
		public static int next()
		{
			return getRNG().Next();
		}

		private static Random getRNG()
		{
			if (rng == null)
			{
				rng = new SecureRandom();
			}

			return rng;
		}
	}
}
