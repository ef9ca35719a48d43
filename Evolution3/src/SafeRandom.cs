using System;
namespace Evolution3
{
	static class SafeRandom
	{
		/// <summary>
		/// Each thread gets its own Random, since a shared Random is not thread-safe; each is
		/// seeded randomly, so threads started in the same tick get different sequences.
		/// </summary>
		[ThreadStatic]
		static Random _random;
		static Random R
		{
			get
			{
				return (_random ?? (_random = new Random()));
			}

			set { }
		}

		public static int Next()
		{
			return R.Next();
		}

		public static double Between(double min, double max)
		{
			var diff = max - min;
			return (R.NextDouble() * (diff) + min);
		}


		/// <summary>
		/// Takes a value from 0 to 100; 25 gives true about a quarter of the time, 0 never.
		/// </summary>
		public static bool Percent(double percent)
		{
			//  b/w 0 - 100
			return (R.NextDouble() < (percent / 100.0d)) ? true : false;
		}
	}
}
