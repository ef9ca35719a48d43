/*
 * Declares the two directions, maximize or minimize, that an evolution run can optimize a fitness
 * value in.
 */
using MoreLinq;
using System.Collections.Concurrent;

namespace Evolution3
{
    public enum EvolutionMode
    {
        Maximize, 
        Minimize
    }
}
