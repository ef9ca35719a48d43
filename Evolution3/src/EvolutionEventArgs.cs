/*
 * Reports one generation's progress: number and duration come from the constructor, while fitness
 * and the hard-reset flag are set afterwards.
 */
using System;
using System.Collections.Concurrent;

namespace Evolution3
{
	[Serializable]
	public class EvolutionEventArgs
	{
		public bool Hardreset {get;set;}
		public int Generation;
		public TimeSpan Duration;
		public double Fitness;

		public EvolutionEventArgs(int gen, TimeSpan dur)
		{
			Generation = gen;
			Duration = dur;
		}
	}
}
