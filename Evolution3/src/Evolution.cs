/*
 * Tunes a caller's numeric variables by an evolutionary search that the caller drives one
 * evaluation at a time. Registered properties and lists each reserve slots in a flat genome of
 * doubles, and assigning the genome writes those values back into the registered objects. The
 * caller evaluates the current values and assigns Fitness. That stores the genome with its score
 * in a population sorted so the best sits last, then breeds the next candidate from the best by
 * crossover or mutation and applies it. Stagnation raises Tausteps; once that reaches 300 and
 * stagnation persists, OptimumReached lets a handler stop, continue or hard reset.
 */
using MoreLinq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Evolution3
{

    [Serializable]
    internal class Evolution
    {

        /// <summary>
        /// Settings read during each Fitness assignment; Tausteps is also changed by the search
        /// itself when self-adapting or after OptimumReached.
        /// </summary>
        public class EvolutionProperties
        {
            public int PopulationSize;
            public EvolutionMode MinorMax;
            public int Tausteps;
            /// <summary>
            /// Tau is derived, not stored: with the defaults (500 - -500) / 20 = 50. Setting it
            /// writes back Tausteps truncated to int, so Tau = 30 gives Tausteps = 33, and Tau then
            /// reads about 30.3.
            /// </summary>
            public double Tau { get => (Globalmax - Globalmin) / Tausteps; set => Tausteps = (int)((Globalmax - Globalmin) / value); }
            public double Globalmin;
            public double Globalmax;
            public bool Selfadapting;
            public double Mutationrate;

            /// <summary>
            /// The default range is symmetric around 0, and its midpoint is also the threshold the
            /// setvar overloads use to turn genes into bools.
            /// </summary>
            public EvolutionProperties()
            {
                PopulationSize = 100;
                Tausteps = 20;
                Globalmin = -500;
                Globalmax = 500;
                Selfadapting = true;
                Mutationrate = 50;
            }

            /// <summary>
            /// Hidden from editor completion only; equality stays the reference equality inherited
            /// from object, as do the hash code and text below.
            /// </summary>
            [EditorBrowsable(EditorBrowsableState.Never)]
            public override bool Equals(object obj)
            {
                return base.Equals(obj);
            }

            [EditorBrowsable(EditorBrowsableState.Never)]
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            [EditorBrowsable(EditorBrowsableState.Never)]
            public override string ToString()
            {
                return base.ToString();
            }
        }

        /// <summary>
        /// Handlers get the generation count and elapsed time; setting Continue to true keeps
        /// searching with Tausteps reset to 1, while leaving it false stops training.
        /// </summary>
        public delegate void Saturated(Evolution Evo, EvolutionEventArgs Arg, ref bool Continue);

        /// <summary>
        /// Assigning the genome immediately writes every value to the registered variables;
        /// in-place changes such as the AddRange in addvar do not.
        /// </summary>
        List<double> genome { get => _genome; set { _genome = value;applygenome(); } }

        /// <summary>
        /// Parallel lists: Instances[i] pairs with properties[i], lists[i] with listtypes[i] and
        /// pointers[i] with pointertypes[i], and applygenome relies on these pairs staying
        /// index-aligned.
        /// </summary>
        List<object> Instances = new List<object>();
        List<PropertyInfo> properties = new List<PropertyInfo>();
        List<IntPtr> pointers = new List<IntPtr>();
        List<Type> pointertypes = new List<Type>();
        ArrayList lists = new ArrayList();
        List<Type> listtypes = new List<Type>();

        private List<double> _genome = new List<double>();
        private List<Genes> Population = new List<Genes>();


        /// <summary>
        /// Keeps Population sorted with the best fitness last (ascending when maximizing,
        /// descending when minimizing), and drops the worst entry at index 0 once PopulationSize is
        /// exceeded.
        /// </summary>
        private void addgene(Genes toadd)
        {
            // With fewer than two entries the neighbour-based insertion below cannot work, so the
            // entry is added, duplicates by fitness are removed and the list is sorted.
            if (Population.Count < 2)
            {
                Population.Add(toadd);
                Population = MoreEnumerable.DistinctBy(Population, x => x.fitness).ToList();
                if (Properties.MinorMax == EvolutionMode.Maximize) Population = Population.OrderBy(x => x.fitness).ToList();
                if (Properties.MinorMax == EvolutionMode.Minimize) Population = Population.OrderByDescending(x => x.fitness).ToList();
                return;
            }

            if (Properties.MinorMax == EvolutionMode.Maximize)
            {
                // A new best is appended; the loop below then finds no gap for it, since every
                // earlier entry is lower.
                if (Population.Last().fitness < toadd.fitness)
                    Population.Add(toadd);
                // Inserts only strictly between two neighbours. With [1, 3, 5], adding 4 goes
                // between 3 and 5, while adding 3 (a tie) or 0 (below the worst) is not stored at
                // all.
                for (int j = 0; j < Population.Count - 1; j++)
                {
                    if (Population[j].fitness < toadd.fitness)
                        if (Population[j + 1].fitness > toadd.fitness)
                            {
                                Population.Insert(j + 1, toadd);
                                break;
                            }
                }
            }
            if (Properties.MinorMax == EvolutionMode.Minimize)
            {
                // Mirror of the maximizing case with the comparisons reversed, because the list is
                // descending here.
                if (Population.Last().fitness > toadd.fitness)
                    Population.Add(toadd);
                for (int j = 0; j < Population.Count - 1; j++)
                {
                    if (Population[j].fitness > toadd.fitness)
                        if (Population[j + 1].fitness < toadd.fitness)
                        {
                            Population.Insert(j + 1, toadd);
                            break;
                        }
                }
            }

            // Runs whether or not the new entry was stored, and trims only when the count exceeds
            // the limit.
            if (Population.Count > Properties.PopulationSize)
                Population.RemoveAt(0);
        }

        public EvolutionProperties Properties;

        public event Saturated OptimumReached;

        bool _continue;
        /// <summary>
        /// Setting Continue to false also restores the best genome found, through StopTraining.
        /// </summary>
        public bool Continue { get => _continue; private set { _continue = value; if (!value) StopTraining(); } }

        /// <summary>
        /// Writes the best stored genome back into the registered variables; with an empty
        /// population the current values stay.
        /// </summary>
        public void StopTraining()
        {
            _continue = false;
            if (Population.Count > 0)
                genome = Population.Last().genome;
        }

        DateTime? start = null;
        /// <summary>
        /// Clears the generation count and start time but keeps the population, noimprove and
        /// Tausteps.
        /// </summary>
        public void StartTraining()
        {
            Continue = true;
            start = null;
            gen = 0;
        }

        int gen = 0;
        int noimprove = 0;
        /// <summary>
        /// The getter reports the best stored fitness, or NaN before any result. The setter
        /// performs one search step, so the value must score the variables as they are now, because
        /// it is stored with the current genome before the next candidate is applied.
        /// </summary>
        public double Fitness
        {
            get { if (Population.Count == 0) { return Double.NaN; } else return Population.Last().fitness; }
            set
            {
                // After StopTraining, assignments are ignored and the variables keep the best
                // genome.
                if (!Continue)
                    return;
                if (start == null)
                    start = DateTime.Now;

                addgene(new Genes(genome, value));
                gen++;

                // Fitness now reads the best after adding, so a value below it counts as no
                // improvement, while a value equal to it (a new best or a tie) resets the counter.
                if (Properties.MinorMax == EvolutionMode.Maximize)
                {
                    if (Fitness > value)
                        noimprove++;
                    else
                        noimprove = 0;

                }
                if (Properties.MinorMax == EvolutionMode.Minimize)
                {
                    if (Fitness < value)
                        noimprove++;
                    else
                        noimprove = 0;
                }


                // After more than 10 non-improving results, Tausteps grows by one and Tau shrinks;
                // at the defaults, going from 20 to 21 steps moves Tau from 50 to about 47.6.
                if (noimprove > 10)
                {
                    if (Properties.Selfadapting && Properties.Tausteps < 300)
                    {
                        Properties.Tausteps++;

                        noimprove = 0;
                    }
                }





                // Reached only when self-adaptation is off or Tausteps is at 300, since otherwise
                // the branch above resets the counter first. With self-adaptation off and Tausteps
                // below 300, nothing happens here and the counter keeps rising.
                if (noimprove > 15)
                {
                    if (Properties.Tausteps >= 300)
                    {
                        // The handler's answer defaults to false. With no handler attached,
                        // Continue is left unchanged and Tausteps is not reset.
                        bool cont = false;
                        if (OptimumReached != null)
                        {
                            EvolutionEventArgs e = new EvolutionEventArgs(gen, DateTime.Now - start.Value);
                            e.Fitness = Fitness;
                            OptimumReached(this, e, ref cont);
                            if (e.Hardreset)
                            {
                                Population.Clear();
                                genome = genome.Select(x => 0.0).ToList();
                                StartTraining();
                            }
                            // Assigning false here triggers StopTraining. After a hard reset the
                            // population is empty at that point, so the zeroed variables stay.
                            Continue = cont;
                        }
                        if (cont)
                            Properties.Tausteps= 1;
                        noimprove = 0;
                        // Returning skips breeding, so the next evaluation scores the same
                        // variables again, or the zeroed ones after a hard reset.
                        return;
                    }

                }

                // Candidates are bred from the current best. The checks below fall through in
                // turn: crossover with the runner-up, mutation at Mutationrate, crossover with a
                // partner chosen by SafeRandom.Between, then mutation at rate 100. Both crossovers
                // need more than two stored entries.
                Genes parent = Population.Last().Reproduce();



                if ( SafeRandom.Percent(20.0))
                    if (Population.Count > 2)
                    {               
                        genome = parent.Marry(Population[Population.Count - 2]).genome;
                        return;
                    }



                if (SafeRandom.Percent(80.0))
                {
                    genome = parent.Mutate(Properties.Mutationrate, Properties).genome;
                    return;
                }



                if (SafeRandom.Percent(20.0))
                    if (Population.Count > 2)
                    {
                        genome = parent.Marry(Population[(int)SafeRandom.Between(0, Population.Count - 2)]).genome;
                        return;
                    }



                genome = parent.Mutate(100, Properties).genome;

            }
        }

        /// <summary>
        /// Reads the genome in a fixed order: one value per property, then each list's elements in
        /// list order, then one per pointer. List counts are read now, but slots were reserved at
        /// registration, so a registered list must keep its size or indexes fall out of step or
        /// past the end.
        /// </summary>
        void applygenome()
        {
            int cnt = 0;
            for (int i = 0; i < Instances.Count; i++)
            {
                setvar(i, genome[cnt]);
                cnt++;
            }

            for (int i = 0; i < lists.Count; i++)
            {
                var list = (lists[i] as IList);
                var size = list.Count;
                for (int j = 0; j < size; j++)
                {
                    setvar(i, j, genome[cnt]);
                    cnt++;
                }
            }

            for(int i = 0;i<pointers.Count;i++)
            {
                setvar(pointers[i], pointertypes[i], genome[cnt]);
                cnt++;
            }

        }

        /// <summary>
        /// New slots start at 0.0 and reach the variables only when the genome is next assigned.
        /// </summary>
        void addvar(int count)
        {
            genome.AddRange(new double[count].ToList());
        }

        /// <summary>
        /// Converts the gene to the target type and writes it into unmanaged memory at ptr.
        /// Convert.ChangeType rounds to the nearest int with halves going to even, and throws
        /// OverflowException outside the Int32 range.
        /// </summary>
        void setvar(IntPtr ptr, Type typ, double val)
        {
            object v = Convert.ChangeType(val, typ);
            //this is here because C# converts subtle data irregularly between bools and ints
            if (typ == typeof(bool))
                if (val > (Properties.Globalmax + Properties.Globalmin) / 2)
                    v = true;
                else
                    v = false;
            Marshal.StructureToPtr(v, ptr, true);
        }

        void setvar(int list, int index, double val)
        {
            // The dynamic index assignment writes straight into the caller's List<T>, so the
            // caller's own list is updated in place.
            dynamic v = Convert.ChangeType(val, listtypes[list]);
            if (listtypes[list] == typeof(bool))
                if (val > (Properties.Globalmax + Properties.Globalmin) / 2)
                    v = true;
                else
                    v = false;
            ((dynamic)lists[list])[index] = v;
        }
        /// <summary>
        /// With the default range the bool threshold is 0, so 0.2 gives true while -0.2 or exactly
        /// 0 gives false. The value is set on the paired instance through reflection.
        /// </summary>
        void setvar(int instance, double val)
        {
            object v = Convert.ChangeType(val, properties[instance].PropertyType);
            if (properties[instance].PropertyType == typeof(bool))
                if (val > (Properties.Globalmax + Properties.Globalmin) / 2)
                    v = true;
                else
                    v = false;
            properties[instance].SetValue(Instances[instance], v);
        }

        bool checktype(Type check)
        {
            switch (Type.GetTypeCode(check))
            {
                case TypeCode.Boolean:
                case TypeCode.Int32:
                case TypeCode.Single:
                case TypeCode.Double:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Continue starts true, so Fitness assignments are accepted without a call to
        /// StartTraining.
        /// </summary>
        public Evolution(EvolutionMode mode = EvolutionMode.Maximize)
        {
            Population = new List<Genes>();
            start = null;
            Properties = new EvolutionProperties();
            Properties.MinorMax = mode;
            Continue = true;
        }

        /// <summary>
        /// Adds a list of integer values to be optimised
        /// </summary>
        /// <param name="Variables"></param>
        public void AddVariables(List<int> Variables)
        {
            // The list is kept by reference, and one genome slot is reserved for each element it
            // holds now.
            lists.Add(Variables);
            listtypes.Add(typeof(int));
            addvar(Variables.Count);
        }

        /// <summary>
        /// Adds a list of doubles to be optimised
        /// </summary>
        /// <param name="Variables"></param>
        public void AddVariables(List<double> Variables)
        {
            lists.Add(Variables);
            listtypes.Add(typeof(double));
            addvar(Variables.Count);
        }

        /// <summary>
        /// Adds a list of floats to be optimised
        /// </summary>
        /// <param name="Variables"></param>
        public void AddVariables(List<float> Variables)
        {
            lists.Add(Variables);
            listtypes.Add(typeof(float));
            addvar(Variables.Count);
        }
        /// <summary>
        /// Adds a list of booleans to be optimised
        /// </summary>
        /// <param name="Variables"></param>
        public void AddVariables(List<bool> Variables)
        {
            lists.Add(Variables);
            listtypes.Add(typeof(bool));
            addvar(Variables.Count);
        }
        /// <summary>
        /// Adds a Property that can be written, they must by int,float,double or bool.
        /// </summary>
        /// <param name="ClassInstance"></param>
        /// <param name="PropertyName"></param>
        public void AddProperty(object ClassInstance, string PropertyName)
        {
            // Each failed check throws before anything is registered, so a rejected property
            // leaves the genome and parallel lists unchanged.
            var prop = ClassInstance.GetType().GetProperty(PropertyName);
            if (prop == null)
                throw(new Exception("Cannot find " + PropertyName));

            if (!prop.CanWrite)
                throw new Exception(PropertyName + " must have a public setter");

            if (!checktype(prop.PropertyType))
                throw new Exception(PropertyName + " is not a numeric type");

            properties.Add(prop);
            Instances.Add(ClassInstance);
            addvar(1);
        }
    }
}
