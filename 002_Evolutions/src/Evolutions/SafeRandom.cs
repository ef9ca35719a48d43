using System;

namespace Evolutions {
    internal static class SafeRandom {
        /// <summary>
        /// Each thread lazily gets its own Random, seeded from the tick count, so threads never
        /// share one instance.
        /// </summary>
        [ThreadStatic] static Random _random;
        static Random R {
            get { return _random ?? (_random = new Random(Environment.TickCount)); }
            set { }
        }

        public static int Next() {
            return R.Next();
        }

        public static double Between(double min, double max) {
            double divider = max - min;
            return R.NextDouble() * divider + min;
        }

        public static bool Percent(double percent) {
            if (R.NextDouble() < percent / 100)
                return true;
            return false;
        }
    }
}
