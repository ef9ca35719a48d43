/*
 * xUnit tests drive an Evolution search by checking Continue and then assigning Fitness from a
 * function of the values the search writes into lists or object properties. They check that the
 * best genome is written back, how OptimumReached handlers stop or restart the search, and the
 * Properties counters. Problem builds a two-property search over a Target's x and y, which Run
 * evaluates until the search stops or the iteration cap is hit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Evolutions;
using Xunit;

namespace Evolutions.Tests
{
    public class EvolutionTests
    {
        public class Target
        {
            public int x { get; set; }
            public int y { get; set; }
            public double Double { get; set; }
            public int ReadOnly { get; }
            public long Long { get; set; }
            /// <summary>
            /// With integer inputs the asserted maximum is at x = y = -421: -(-421)·sin(√421) ≈
            /// 421·0.995 ≈ 418.98 per term, 837.97 for both, and minimizing gives the mirrored
            /// point and value.
            /// </summary>
            public double fit => -x * Math.Sin(Math.Sqrt(Math.Abs(x))) + -y * Math.Sin(Math.Sqrt(Math.Abs(y)));
        }

        /// <summary>
        /// The handler leaves go untouched, and the tests that subscribe it expect Continue to turn
        /// false after it fires.
        /// </summary>
        static void Stop(Evolution evo, EvolutionEventArgs arg, ref bool go) { }

        // Bounded, as a search with no handler, or one that goes on, never ends by itself.
        static void Run(Evolution evo, Func<double> f, int limit = 2_000_000)
        {
            for (int i = 0; evo.Continue && i < limit; i++) evo.Fitness = f();
        }

        static Evolution Problem(Target target, EvolutionMode mode = EvolutionMode.Maximize)
        {
            var evo = new Evolution(mode);
            evo.AddProperty(target, "x");
            evo.AddProperty(target, "y");
            return evo;
        }

        [Fact]
        public void AddVariables_WritesTheBestGenomeIntoTheCallersLists()
        {
            var ints = new List<int> { 0 };
            var doubles = new List<double> { 0 };
            var floats = new List<float> { 0 };
            var bools = new List<bool> { false, false };
            var evo = new Evolution();
            evo.AddVariables(ints);
            evo.AddVariables(doubles);
            evo.AddVariables(floats);
            evo.AddVariables(bools);
            evo.OptimumReached += Stop;
            // Each term pulls one value one way, so the best genome raises ints[0], lowers
            // doubles[0], moves floats[0] to 7, sets bools[0] and clears bools[1]; the asserts
            // expect 500 and -500 for the first two.
            Func<double> f = () => ints[0] - doubles[0] - Math.Abs(floats[0] - 7) + (bools[0] ? 100 : 0) + (bools[1] ? 0 : 100);

            Run(evo, f);

            Assert.False(evo.Continue);
            // Fitness equals f evaluated on the lists after the stop, so the lists hold the best
            // genome, not the last one tried.
            Assert.Equal(evo.Fitness, f());
            Assert.Equal(500, ints[0]);
            Assert.Equal(-500, doubles[0]);
            Assert.InRange(floats[0], 6.5f, 7.5f);
            Assert.Equal(new[] { true, false }, bools);
        }

        [Fact]
        public void AddProperty_EvolvesIntAndDoubleProperties()
        {
            var target = new Target();
            var evo = new Evolution(EvolutionMode.Minimize);
            evo.AddProperty(target, "x");
            evo.AddProperty(target, "Double");
            evo.OptimumReached += Stop;

            // The sum is 0 only at x = 42 and Double = -12.5, which minimizing should approach.
            Run(evo, () => Math.Abs(target.x - 42) + Math.Abs(target.Double + 12.5));

            Assert.Equal(42, target.x);
            Assert.InRange(target.Double, -13, -12);
        }

        [Theory]
        [InlineData("Missing", "Cannot find Missing")]
        [InlineData("ReadOnly", "ReadOnly must have a public setter")]
        [InlineData("Long", "Long is not a numeric type")]
        public void AddProperty_RejectsWhatItCannotEvolve(string name, string message)
        {
            // Assert.Throws needs exactly Exception, not a subclass, and the message names the
            // property.
            var error = Assert.Throws<Exception>(() => new Evolution().AddProperty(new Target(), name));
            Assert.Equal(message, error.Message);
        }

        [Theory]
        [InlineData(EvolutionMode.Maximize, -421, 837.97)]
        [InlineData(EvolutionMode.Minimize, 421, -837.97)]
        public void Fitness_ReachesTheKnownOptimumOfTheProgramsProblem(EvolutionMode mode, int at, double optimum)
        {
            var target = new Target();
            var evo = Problem(target, mode);
            evo.OptimumReached += Stop;
            // Before any Fitness is assigned it reads as NaN.
            Assert.True(double.IsNaN(evo.Fitness));

            Run(evo, () => target.fit);

            Assert.Equal(optimum, evo.Fitness, 0.01);
            Assert.Equal((at, at), (target.x, target.y));
        }

        [Fact]
        public void OptimumReached_StopsAndWritesTheBestGenomeBack()
        {
            var target = new Target();
            var evo = Problem(target);
            EvolutionEventArgs seen = null;
            evo.OptimumReached += (Evolution e, EvolutionEventArgs arg, ref bool go) => seen = arg;

            Run(evo, () => target.fit);

            Assert.False(evo.Continue);
            Assert.True(seen.Generation > 0);
            Assert.Equal(evo.Fitness, seen.Fitness);
            // The target's properties hold the genome that produced the reported fitness.
            Assert.Equal(evo.Fitness, target.fit);
            var best = evo.Fitness;
            // Once stopped, assigning Fitness leaves the stored best value unchanged.
            evo.Fitness = best + 1;
            Assert.Equal(best, evo.Fitness);
        }

        [Fact]
        public void OptimumReached_WithHardreset_FiresAgainOrStopsAtZero()
        {
            var target = new Target();
            var evo = Problem(target);
            int calls = 0;
            // The first call sets Hardreset and go to true so the search restarts; the second sets
            // both false and ends it, giving two calls.
            evo.OptimumReached += (Evolution e, EvolutionEventArgs arg, ref bool go) => arg.Hardreset = go = ++calls == 1;

            Run(evo, () => target.fit);

            Assert.Equal(2, calls);
            Assert.False(evo.Continue);

            var other = new Target();
            var reset = Problem(other);
            // With Hardreset always set but go left as is, the search is still expected to end,
            // leaving x and y read back as 0.
            reset.OptimumReached += (Evolution e, EvolutionEventArgs arg, ref bool go) => arg.Hardreset = true;

            Run(reset, () => other.fit);

            Assert.False(reset.Continue);
            Assert.Equal((0, 0), (other.x, other.y));
        }

        [Fact]
        public void Continue_StaysTruePastSaturationWithNoHandler()
        {
            var target = new Target();
            var evo = Problem(target);

            Run(evo, () => target.fit, 200_000);

            // With no handler the search keeps going; after 200,000 assignments Tausteps is
            // expected to have settled at 300.
            Assert.True(evo.Continue);
            Assert.Equal(300, evo.Properties.Tausteps);
        }

        [Fact]
        public void StopAndStartTraining_WriteTheBestBackAndRunAgain()
        {
            var target = new Target();
            var evo = Problem(target);
            int calls = 0;
            evo.OptimumReached += (Evolution e, EvolutionEventArgs arg, ref bool go) => calls++;

            // StopTraining on a search that never received a fitness must not throw.
            Problem(new Target()).StopTraining();
            // 200 assignments are not enough to reach the optimum here, so the handler has not
            // fired yet.
            Run(evo, () => target.fit, 200);
            evo.StopTraining();
            Assert.False(evo.Continue);
            Assert.Equal(evo.Fitness, target.fit);
            var best = (target.x, target.y);
            // After StopTraining, assignments no longer change the written-back genome.
            evo.Fitness = 0;
            Assert.Equal(best, (target.x, target.y));

            evo.StartTraining();
            Assert.True(evo.Continue);
            Run(evo, () => target.fit);

            // The handler fires once, during the restarted run, and the search ends after it.
            Assert.Equal(1, calls);
            Assert.False(evo.Continue);
        }

        [Fact]
        public void Properties_TauAndTheMaximizePopulation()
        {
            var target = new Target();
            var evo = Problem(target);
            evo.OptimumReached += Stop;
            Assert.Equal(50, evo.Properties.Tau);

            Run(evo, () => target.fit);

            // Reflection reads the private Population field and each genome's public fitness
            // field.
            var population = ((IEnumerable)typeof(Evolution).GetField("Population", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(evo))
                .Cast<object>().Select(g => (double)g.GetType().GetField("fitness").GetValue(g)).ToList();
            Assert.Equal(evo.Properties.PopulationSize, population.Count);
            // In maximize mode the population is expected in strictly ascending fitness order,
            // with no duplicate values.
            Assert.Equal(population.Distinct().OrderBy(v => v), population);
            evo.Properties.Tau = 300;
            Assert.Equal(3, evo.Properties.Tausteps);
        }
    }
}
