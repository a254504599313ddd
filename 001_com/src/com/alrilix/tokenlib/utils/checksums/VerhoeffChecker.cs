namespace com.alrilix.tokenlib.utils.checksums
{
	/// <summary>
	/// The Verhoeff check digit, which catches every single-digit error and every swap of two
	/// neighbouring digits.
	/// </summary>
	public class VerhoeffChecker
	{
		// Multiplication table of the dihedral group D5.
		private static readonly int[,] d = new int[,]
		{
			{0, 1, 2, 3, 4, 5, 6, 7, 8, 9},
			{1, 2, 3, 4, 0, 6, 7, 8, 9, 5},
			{2, 3, 4, 0, 1, 7, 8, 9, 5, 6},
			{3, 4, 0, 1, 2, 8, 9, 5, 6, 7},
			{4, 0, 1, 2, 3, 9, 5, 6, 7, 8},
			{5, 9, 8, 7, 6, 0, 4, 3, 2, 1},
			{6, 5, 9, 8, 7, 1, 0, 4, 3, 2},
			{7, 6, 5, 9, 8, 2, 1, 0, 4, 3},
			{8, 7, 6, 5, 9, 3, 2, 1, 0, 4},
			{9, 8, 7, 6, 5, 4, 3, 2, 1, 0}
		};

		// Permutation applied to a digit according to its position.
		private static readonly int[,] p = new int[,]
		{
			{0, 1, 2, 3, 4, 5, 6, 7, 8, 9},
			{1, 5, 7, 6, 2, 8, 3, 0, 9, 4},
			{5, 8, 0, 3, 7, 9, 6, 1, 4, 2},
			{8, 9, 1, 6, 0, 4, 3, 5, 2, 7},
			{9, 4, 5, 3, 1, 2, 6, 8, 7, 0},
			{4, 2, 8, 6, 5, 7, 3, 9, 0, 1},
			{2, 7, 9, 3, 8, 0, 6, 4, 1, 5},
			{7, 0, 4, 6, 9, 1, 3, 2, 5, 8}
		};

		private static readonly int[] inv = new int[] {0, 4, 3, 2, 1, 5, 6, 7, 8, 9};

		/// <summary>
		/// Returns the digit (0-9) to append to number so that the whole passes the Verhoeff
		/// check; "236" gives 3.
		/// </summary>
		/// <exception cref="UtilException"> if number holds anything but ASCII digits </exception>
		public static int calculateCheckDigit(string number)
		{
			int c = 0;
			int len = number.Length;
			// Digits are taken from the right; position 0 is kept for the check digit itself.
			for (int i = 0; i < len; i++)
			{
				char ch = number[len - 1 - i];
				if (ch < '0' || ch > '9')
				{
					throw new UtilException("Not a digit: '" + ch + "'");
				}
				c = d[c, p[(i + 1) % 8, ch - '0']];
			}
			return inv[c];
		}
	}
}
