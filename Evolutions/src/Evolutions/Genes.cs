/*
 * Holds one candidate solution: a list of gene values and the fitness scored for it. Reproduce
 * copies it, Marry builds a child by one-point crossover, and Mutate changes the genes in place,
 * clamps them to Globalmin..Globalmax and sets fitness to NaN because the new values are not yet
 * scored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evolutions {
    [Serializable]
    internal class Genes {
        public List<double> genome = new List<double>();
        public double fitness;

        public Genes(List<double> Genome, double Fitness) {
            genome.AddRange(Genome);
            fitness = Fitness;
        }

        public Genes Reproduce() {
            return new Genes(genome, fitness);
        }

        public Genes Marry(Genes ToMarry) {
            List<double> newgenome = new List<double>();

            // The cut point falls in 0..Count-1: with four genes and a cut of 1, gene 0 comes from
            // this genome and genes 1-3 from ToMarry, which must be at least as long.
            int parting = (int) SafeRandom.Between(0, genome.Count);

            List<double> First = genome.GetRange(0, parting);
            List<double> Second = ToMarry.genome.GetRange(parting, genome.Count - parting);

            newgenome.AddRange(First);
            newgenome.AddRange(Second);
            return new Genes(newgenome, double.NaN);
        }

        private static double cap(double x, Evolution.EvolutionProperties behaviour) {
            if (x > behaviour.Globalmax) {
                x = behaviour.Globalmax;
            }

            if (x < behaviour.Globalmin) {
                x = behaviour.Globalmin;
            }

            return x;
        }

        public Genes Mutate(double percent, Evolution.EvolutionProperties behaviour) {
            for (int i = 0; i < genome.Count; i++) {
                if (SafeRandom.Percent(percent)) {
                    genome[i] = genome[i] + SafeRandom.Between(-behaviour.Tau, behaviour.Tau);
                }

                if (SafeRandom.Percent(percent / 5)) {
                    genome[i] = SafeRandom.Between(behaviour.Globalmin, behaviour.Globalmax);
                }

                // A percent of 100 overwrites every gene with a uniform random value in the global
                // range.
                if (percent == 100) {
                    genome[i] = SafeRandom.Between(behaviour.Globalmin, behaviour.Globalmax);
                }
                genome[i] = cap(genome[i], behaviour);
            }
            fitness = double.NaN;
            return this;
        }
    }
}
