/*
 * Runs an evolutionary search over the integer properties x and y of a small problem object. Each
 * loop pass calls Continue first and then hands the problem's current fit value to Fitness. A
 * handler on OptimumReached logs each optimum it reports.
 */
using System;

namespace Evolution3
{
    class Program
    {
        static void Main()
        {
            var problem = new Problem();
            var evolute = new Evolution();
            evolute.AddProperty(problem, "x");
            evolute.AddProperty(problem, "y");
            evolute.OptimumReached += evolute_OptimumReached;
            while (evolute.Continue) evolute.Fitness = problem.fit;
        }

        /// <summary>
        /// Prints the generation and duration, then sets Hardreset on the arguments and the by-ref
        /// ContinueAgressive flag to true.
        /// </summary>
        private static void evolute_OptimumReached(Evolution Evo, EvolutionEventArgs Arg, ref bool ContinueAgressive)
        {
            Console.WriteLine(Arg.Generation + " " + Arg.Duration);
            Arg.Hardreset = true;
            ContinueAgressive = true;
        }
        class Problem
        {
            public int x { get; set; }
            public int y { get; set; }
            public double fit
            {
                get
                {
                    // For example, x = 4 gives -4·sin(2) ≈ -3.64, and x = 0 adds 0.
                    return -x * Math.Sin(Math.Sqrt(Math.Abs(x))) + -y * Math.Sin(Math.Sqrt(Math.Abs(y)));
                }
                set
                {

                }
            }
        }
    }
}
