/*
 * Holds a candidate solution as a list of doubles with its fitness. Copying keeps the fitness,
 * while one-point crossover and in-place mutation produce genomes whose fitness is NaN until they
 * are evaluated again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evolution3
{
	[Serializable]
	class Genes
	{
		public List<double> genome;
		public double fitness;

		public Genes Reproduce()
		{
			return new Genes(genome, fitness);
		}

		public Genes(List<double> Genome, double Fitness)
		{
			genome = new List<double>();
			genome.AddRange(Genome);
			fitness = Fitness;
		}

		public Genes Marry(Genes ToMarry)
		{
			var NewGenome = new List<double>();
			// Truncating a value in [0, Count) gives a cut from 0 to Count-1. With Count 5 and cut
			// 2, the child takes two genes from this parent and three from the partner.
			var CutAt = (int)SafeRandom.Between(0, genome.Count);
			var First = genome.GetRange(0, CutAt);
			var Second = ToMarry.genome.GetRange(CutAt, genome.Count-CutAt);
			NewGenome.AddRange(First);
			NewGenome.AddRange(Second);
			return new Genes(NewGenome, double.NaN);
		}

		private static double cap(double x, Evolution.EvolutionProperties behaviour)
		{
			if (x > behaviour.Globalmax) { x = behaviour.Globalmax; }
			if (x < behaviour.Globalmin) { x = behaviour.Globalmin; }
			return x;
		}

		public Genes Mutate(double percent, Evolution.EvolutionProperties behaviour)
		{
			var i = 0;
			for (; i < genome.Count; i++)
			{
				if (SafeRandom.Percent(percent))
					genome[i] = genome[i] + (SafeRandom.Between(-behaviour.Tau, behaviour.Tau));

				if (SafeRandom.Percent(percent/5.0))
					genome[i] = (SafeRandom.Between(behaviour.Globalmin, behaviour.Globalmax));

				// At 100 percent every gene is redrawn uniformly within the range, overriding both
				// changes above.
				if (percent == 100)
					genome[i] = (SafeRandom.Between(behaviour.Globalmin, behaviour.Globalmax));

				genome[i] = cap(genome[i], behaviour);
			}
			fitness = double.NaN;
			return this;
		}
	}
}
