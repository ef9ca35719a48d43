using System;

namespace Evolutions {
    internal static class SafeRandom {
        /// <summary>
        /// Each thread lazily gets its own Random, with its own random seed, so threads never
        /// share one instance or one sequence.
        /// </summary>
        [ThreadStatic] static Random _random;
        static Random R {
            get { return _random ?? (_random = new Random()); }
            set { }
        }

        public static int Next() {
            return R.Next();
        }

        public static double Between(double min, double max) {
            double diff = max - min;
            return R.NextDouble() * diff + min;
        }

        public static bool Percent(double percent) {
            if (R.NextDouble() < percent / 100)
                return true;
            return false;
        }
    }
}
